/* Stand-in for Windows' winspool.drv, for running RestoPrint under Mono on Linux. It holds only the
 * functions RestoRawPrint imports (the ANSI forms, as Mono marshals strings as UTF-8 here) and hands
 * each RAW job on to CUPS through libcups, so the job id is CUPS's and the bytes land in the queue.
 * Built as libwinspool.drv.so by stubs/setup.sh; Mono finds it through LD_LIBRARY_PATH. */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1A;
typedef struct { char *name; int job; } printer_t;

static BOOL fail(int error) { errno = error; return 0; }

BOOL OpenPrinterA(const char *name, void **handle, void *defaults) {
    (void) defaults;
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    /* Windows refuses a printer it does not have; so does CUPS's list of queues. */
    if (!dest) return fail(ENOENT);
    cupsFreeDests(1, dest);
    printer_t *printer = calloc(1, sizeof *printer);
    printer->name = strdup(name);
    *handle = printer;
    return 1;
}

DWORD StartDocPrinterA(void *handle, DWORD level, DOC_INFO_1A *doc) {
    printer_t *printer = handle;
    if (level != 1 || !doc || printer->job) return fail(EINVAL);
    int job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, doc->pDocName, 0, NULL);
    if (job == 0) return fail(EIO);
    /* Only RAW is asked for, so the bytes go to the printer as they are. */
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, job, doc->pDocName, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
        return fail(EIO);
    printer->job = job;
    return (DWORD) job;
}

BOOL StartPagePrinter(void *handle) { return ((printer_t *) handle)->job ? 1 : fail(EINVAL); }

BOOL EndPagePrinter(void *handle) { return ((printer_t *) handle)->job ? 1 : fail(EINVAL); }

BOOL WritePrinter(void *handle, const void *data, DWORD size, DWORD *written) {
    *written = 0;
    if (!((printer_t *) handle)->job) return fail(EINVAL);
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, data, size) != HTTP_STATUS_CONTINUE) return fail(EIO);
    *written = size;
    return 1;
}

BOOL EndDocPrinter(void *handle) {
    printer_t *printer = handle;
    if (!printer->job) return fail(EINVAL);
    printer->job = 0;
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK ? 1 : fail(EIO);
}

BOOL ClosePrinter(void *handle) {
    printer_t *printer = handle;
    free(printer->name);
    free(printer);
    return 1;
}
