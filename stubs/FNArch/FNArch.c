/*
 * Stand-in for FNArch.dll, the fiscal storage (FN) reader's vendor library, for machines without the device.
 * The FN on port P is the file $FN_DEVICES/P.txt: the first line is
 * "state;FN number;KKT registration number;INN;first unsent document", each further line is one fiscal document.
 * Return codes are those of FnInterop.FnaException.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#pragma pack(push, 1)
typedef struct {
    uint8_t state;
    char fnNum[17];
    char regNumKkt[21];
    char inn[13];
    uint32_t totalDocsCount;
    uint32_t firstUnsentDoc;
} FN_STATE;
#pragma pack(pop)

static char lastError[256];
static char fnPath[4096];
static int sessionOpen, exporting, aborted;
static uint32_t totalDocs, exportFirst, exportLast;
static volatile uint32_t exported;
static volatile int abortRequested;
static FILE *exportFile;
static pthread_t worker;

static uint32_t fail(uint32_t code, const char *message, const char *arg)
{
    snprintf(lastError, sizeof lastError, message, arg);
    return code;
}

static uint32_t ok(void)
{
    lastError[0] = 0;
    return 0;
}

static void copyField(char *dst, size_t size, const char *src)
{
    memset(dst, 0, size);
    if (src)
        strncpy(dst, src, size - 1);
}

/* Writes documents exportFirst..exportLast into exportFile, one each 100 ms. */
static void *download(void *unused)
{
    char line[4096];
    uint32_t n = 0;
    FILE *fn = fopen(fnPath, "r");
    if (fn && fgets(line, sizeof line, fn))
        while (!abortRequested && fgets(line, sizeof line, fn) && ++n <= exportLast)
        {
            if (n < exportFirst)
                continue;
            usleep(100000);
            if (abortRequested)
                break;
            fputs(line, exportFile);
            fflush(exportFile);
            exported++;
        }
    if (fn)
        fclose(fn);
    fclose(exportFile);
    return unused;
}

static void stopDownloading(void)
{
    if (!exporting)
        return;
    abortRequested = 1;
    pthread_join(worker, NULL);
    exporting = 0;
}

uint32_t FNA_Open_Session(const char *comPort, const char *appName, FN_STATE *state)
{
    char line[4096];
    const char *devices = getenv("FN_DEVICES");
    if (sessionOpen)
        return fail(2, "Session is already open", NULL);
    if (!comPort || !state)
        return fail(3, "Bad parameters", NULL);
    snprintf(fnPath, sizeof fnPath, "%s/%s.txt", devices ? devices : ".", comPort);
    FILE *fn = fopen(fnPath, "r");
    if (!fn || !fgets(line, sizeof line, fn))
    {
        if (fn)
            fclose(fn);
        return fail(4, "Cannot open port %s", comPort);
    }
    line[strcspn(line, "\r\n")] = 0;
    char *fields[5] = {0}, *rest = line;
    for (int i = 0; i < 5; i++)
        fields[i] = strsep(&rest, ";");
    state->state = (uint8_t)atoi(fields[0]);
    copyField(state->fnNum, sizeof state->fnNum, fields[1]);
    copyField(state->regNumKkt, sizeof state->regNumKkt, fields[2]);
    copyField(state->inn, sizeof state->inn, fields[3]);
    state->firstUnsentDoc = fields[4] ? (uint32_t)strtoul(fields[4], NULL, 10) : 0;
    for (totalDocs = 0; fgets(line, sizeof line, fn);)
        totalDocs++;
    fclose(fn);
    state->totalDocsCount = totalDocs;
    sessionOpen = 1;
    aborted = 0;
    return ok();
}

uint32_t FNA_Start_Downloading(uint32_t docStart, uint32_t docCount, const char *fileName)
{
    if (!sessionOpen)
        return fail(1, "Session is closed", NULL);
    if (docStart == 0 || docStart > totalDocs || docCount > totalDocs - docStart + 1 || !fileName)
        return fail(3, "Bad document range", NULL);
    stopDownloading();
    exportFile = fopen(fileName, "w");
    if (!exportFile)
        return fail(7, "Cannot write file %s", fileName);
    exportFirst = docStart;
    exportLast = docCount ? docStart + docCount - 1 : totalDocs;
    exported = 0;
    abortRequested = aborted = 0;
    exporting = 1;
    pthread_create(&worker, NULL, download, NULL);
    return ok();
}

uint32_t FNA_GetState(uint32_t *curDocNum)
{
    if (!sessionOpen)
        return fail(1, "Session is closed", NULL);
    if (aborted)
        return fail(8, "Downloading was aborted", NULL);
    *curDocNum = exported;
    return ok();
}

uint32_t FNA_Abort_Downloading(void)
{
    if (!sessionOpen)
        return fail(1, "Session is closed", NULL);
    stopDownloading();
    aborted = 1;
    return ok();
}

uint32_t FNA_Close_Session(void)
{
    if (!sessionOpen)
        return fail(1, "Session is closed", NULL);
    stopDownloading();
    sessionOpen = 0;
    return ok();
}

uint32_t FNA_GetLastError(char *errMessBuf, uint32_t errMessBufLen)
{
    if (!errMessBuf || errMessBufLen == 0)
        return 3;
    copyField(errMessBuf, errMessBufLen, lastError);
    return 0;
}
