using Xunit;

public class RasterTests
{
    [Fact]
    public void AcceptsOnlyWholeRasterReceipts()
    {
        // ESC @, an 1x2 image with m = 48, LF, ESC J, ESC d, GS V 1, GS V 65 n.
        Assert.True(RestoRawPrint.IsRaster(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30, 48, 1, 0, 2, 0, 1, 2, 0x0A, 0x1B, 0x4A, 9, 0x1B, 0x64, 3, 0x1D, 0x56, 1, 0x1D, 0x56, 65, 0 }));
        // Text, an unknown command, a truncated image, an empty image, no image at all.
        Assert.False(RestoRawPrint.IsRaster(new byte[] { 0x41, 0x1D, 0x76, 0x30, 0, 1, 0, 1, 0, 0xFF }));
        Assert.False(RestoRawPrint.IsRaster(new byte[] { 0x1B, 0x45, 1, 0x1D, 0x76, 0x30, 0, 1, 0, 1, 0, 0xFF }));
        Assert.False(RestoRawPrint.IsRaster(new byte[] { 0x1D, 0x76, 0x30, 0, 2, 0, 2, 0, 1, 2, 3 }));
        Assert.False(RestoRawPrint.IsRaster(new byte[] { 0x1D, 0x76, 0x30, 0, 0, 0, 5, 0 }));
        Assert.False(RestoRawPrint.IsRaster(new byte[] { 0x1B, 0x40, 0x0A, 0x1D, 0x56, 0 }));
    }
}
