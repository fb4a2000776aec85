/* Plain stand-in for RC150.dll, the receiver's decoder and recorder, on Linux. Built as
   RC150.dll.so. It does not decode: the stream is taken as raw RGB24 frames of a fixed
   1280x720, and the last whole frame is what GetCurrentFrameInfo gives. While recording, each
   whole frame is appended to a raw file in the working folder. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define FRAME_W 1280
#define FRAME_H 720
#define FRAME_BYTES (FRAME_W * FRAME_H * 3)

typedef int (*log_func_t)(int level, const char *log);
typedef void (*iframe_func_t)(void);

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static log_func_t g_log;
static iframe_func_t g_request_iframe;
static iframe_func_t g_cancel_iframe;

static unsigned char *g_partial;   /* frame being filled */
static int g_partial_len;
static unsigned char *g_frame;     /* last whole frame, NULL before there is one */
static int g_waiting_iframe;
static int g_recording;
static FILE *g_record_file;

static void log_line(int level, const char *text)
{
    if (g_log)
        g_log(level, text);
}

int RC150Init(void)
{
    log_line(1, "RC150 stand-in init");
    return 1;
}

void RegisterLogOutput(log_func_t func) { g_log = func; }
void RegisterRequestIFrame(iframe_func_t func) { g_request_iframe = func; }
void RegisterRequestCancelIFrame(iframe_func_t func) { g_cancel_iframe = func; }

/* Asks for an I-frame; the first whole frame cancels the request. */
int StartDecodeThread(void)
{
    pthread_mutex_lock(&g_lock);
    g_waiting_iframe = 1;
    pthread_mutex_unlock(&g_lock);
    if (g_request_iframe)
        g_request_iframe();
    return 1;
}

/* Drops a part frame. */
int EndDecodeThread(void)
{
    pthread_mutex_lock(&g_lock);
    g_partial_len = 0;
    g_waiting_iframe = 0;
    pthread_mutex_unlock(&g_lock);
    return 1;
}

int OnRecvVideoStream(const unsigned char *data, int length)
{
    int cancel = 0;
    int offset = 0;
    pthread_mutex_lock(&g_lock);
    if (!g_partial)
        g_partial = malloc(FRAME_BYTES);
    while (g_partial && offset < length) {
        int take = FRAME_BYTES - g_partial_len;
        if (take > length - offset)
            take = length - offset;
        memcpy(g_partial + g_partial_len, data + offset, take);
        g_partial_len += take;
        offset += take;
        if (g_partial_len == FRAME_BYTES) {
            if (!g_frame)
                g_frame = malloc(FRAME_BYTES);
            if (g_frame)
                memcpy(g_frame, g_partial, FRAME_BYTES);
            if (g_recording) {
                if (!g_record_file) {
                    char name[64];
                    time_t now = time(NULL);
                    strftime(name, sizeof(name), "record_%Y%m%d_%H%M%S.rgb", localtime(&now));
                    g_record_file = fopen(name, "wb");
                }
                if (g_record_file)
                    fwrite(g_partial, 1, FRAME_BYTES, g_record_file);
            }
            g_partial_len = 0;
            if (g_waiting_iframe) {
                g_waiting_iframe = 0;
                cancel = 1;
            }
        }
    }
    pthread_mutex_unlock(&g_lock);
    if (cancel && g_cancel_iframe)
        g_cancel_iframe();
    return length;
}

unsigned char *GetCurrentFrameInfo(int *width, int *height)
{
    unsigned char *frame;
    pthread_mutex_lock(&g_lock);
    *width = FRAME_W;
    *height = FRAME_H;
    frame = g_frame;
    pthread_mutex_unlock(&g_lock);
    return frame;
}

static void end_record(void)
{
    g_recording = 0;
    if (g_record_file) {
        fclose(g_record_file);
        g_record_file = NULL;
    }
}

int StartRecord(int fps)
{
    (void)fps;
    pthread_mutex_lock(&g_lock);
    g_recording = 1;
    pthread_mutex_unlock(&g_lock);
    log_line(1, "RC150 stand-in record start");
    return 1;
}

void StopRecord(void)
{
    pthread_mutex_lock(&g_lock);
    end_record();
    pthread_mutex_unlock(&g_lock);
    log_line(1, "RC150 stand-in record stop");
}

int GetRecordFlag(void)
{
    int flag;
    pthread_mutex_lock(&g_lock);
    flag = g_recording;
    pthread_mutex_unlock(&g_lock);
    return flag;
}

/* Frees the frame buffers and ends a recording; later calls start again. */
int RC150Release(void)
{
    pthread_mutex_lock(&g_lock);
    end_record();
    free(g_partial);
    free(g_frame);
    g_partial = NULL;
    g_frame = NULL;
    g_partial_len = 0;
    g_waiting_iframe = 0;
    pthread_mutex_unlock(&g_lock);
    return 1;
}
