/*
 * Stand-in for RecordAPI_CS, the client library of the video recording server, which these
 * machines lack. It records nothing: it keeps whether it is connected, answers as the library's
 * callers in RecordVideoUtil expect (0 for done or connected, 1 for S_FALSE), and writes each
 * call with its arguments to stderr. Built to libRecordAPI_CS.so, the name under which Mono's
 * DllImport finds "RecordAPI_CS.dll" beside the assembly.
 */
#include <stdio.h>

static int connected = 0;

static int status(void)
{
    return connected ? 0 : 1;
}

int ConnectServer(const char *url)
{
    fprintf(stderr, "RecordAPI_CS stand-in: ConnectServer(\"%s\")\n", url ? url : "");
    connected = url != NULL && url[0] != '\0';
    return status();
}

int DisConnect(void)
{
    fprintf(stderr, "RecordAPI_CS stand-in: DisConnect()\n");
    connected = 0;
    return 0;
}

int StartRecordParams(const char *stream, const char *recordName, int seconds)
{
    fprintf(stderr, "RecordAPI_CS stand-in: StartRecordParams(\"%s\", \"%s\", %d)\n",
        stream ? stream : "", recordName ? recordName : "", seconds);
    return status();
}

int StopRecord(const char *recordName)
{
    fprintf(stderr, "RecordAPI_CS stand-in: StopRecord(\"%s\")\n", recordName ? recordName : "");
    return status();
}

int GetConnStatus(void)
{
    fprintf(stderr, "RecordAPI_CS stand-in: GetConnStatus() = %d\n", status());
    return status();
}
