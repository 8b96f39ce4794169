/*
 * Stand-in for the USBCAN-II adapter and its driver ControlCAN.dll, which these machines lack. It is
 * written from the calls in src/ControlCanNative.cs and acts as one adapter of device type 4, index
 * 0, with two channels. A started channel delivers the frames of the text file named by the
 * environment variable CONTROLCAN_FRAMES, one cansend-style line each: "123#0102", "186040F3#01.02",
 * "123#R" for a remote frame, optionally led by "(0.100)", the seconds after VCI_StartCAN at which
 * the frame is due. Unset or missing, the bus is quiet.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#pragma pack(push, 1)
typedef struct {
    unsigned int Id;
    unsigned int TimeStamp;
    unsigned char TimeFlag, SendType, RemoteFlag, ExternFlag, DataLen;
    unsigned char Data[8];
    unsigned char Reserved[3];
} VciCanObj;
#pragma pack(pop)

typedef struct {
    unsigned int AccCode, AccMask, Reserved;
    unsigned char Filter, Timing0, Timing1, Mode;
} VciInitConfig;

typedef struct {
    int initialised, started;
    VciInitConfig config;
    VciCanObj *frames;
    double *due;
    size_t count, next;
    double start;
} Channel;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int device_open;
static Channel channels[2];

static double now(void)
{
    struct timespec time;
    clock_gettime(CLOCK_MONOTONIC, &time);
    return time.tv_sec + time.tv_nsec / 1e9;
}

static void wait_ms(int milliseconds)
{
    struct timespec time = {milliseconds / 1000, (milliseconds % 1000) * 1000000L};
    if (milliseconds > 0) nanosleep(&time, NULL);
}

/* The channel of the one adapter, or NULL when the device is not open or has no such channel. */
static Channel *find(unsigned int type, unsigned int index, unsigned int can)
{
    return device_open && type == 4 && index == 0 && can < 2 ? &channels[can] : NULL;
}

static void stop(Channel *channel)
{
    free(channel->frames);
    free(channel->due);
    channel->frames = NULL;
    channel->due = NULL;
    channel->count = channel->next = 0;
    channel->started = 0;
}

/* Reads one line into a frame; a line of another form, or a blank one, gives 0. */
static int parse(char *line, VciCanObj *frame, double *due)
{
    char *cursor = line, *end;
    size_t digits, bytes = 0;
    memset(frame, 0, sizeof *frame);
    *due = 0;
    while (isspace((unsigned char)*cursor)) cursor++;
    if (*cursor == '(') {
        *due = strtod(cursor + 1, &end);
        if (*end != ')') return 0;
        for (cursor = end + 1; isspace((unsigned char)*cursor); cursor++) {}
    }
    for (digits = 0; isxdigit((unsigned char)cursor[digits]); digits++) {}
    if ((digits != 3 && digits != 8) || cursor[digits] != '#') return 0;
    frame->Id = (unsigned int)strtoul(cursor, NULL, 16);
    frame->ExternFlag = digits == 8;
    cursor += digits + 1;
    if (toupper((unsigned char)*cursor) == 'R') {
        frame->RemoteFlag = 1;
        return 1;
    }
    while (isxdigit((unsigned char)cursor[0]) && isxdigit((unsigned char)cursor[1]) && bytes < 255) {
        char pair[3] = {cursor[0], cursor[1], 0};
        if (bytes < 8) frame->Data[bytes] = (unsigned char)strtoul(pair, NULL, 16);
        bytes++;
        cursor += 2;
        if (*cursor == '.') cursor++;
    }
    frame->DataLen = (unsigned char)bytes;
    return 1;
}

static void load(Channel *channel)
{
    const char *path = getenv("CONTROLCAN_FRAMES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024];
    size_t capacity = 0;
    if (!file) return;
    while (fgets(line, sizeof line, file)) {
        if (channel->count == capacity) {
            capacity = capacity ? capacity * 2 : 16;
            channel->frames = realloc(channel->frames, capacity * sizeof *channel->frames);
            channel->due = realloc(channel->due, capacity * sizeof *channel->due);
        }
        if (parse(line, &channel->frames[channel->count], &channel->due[channel->count])) channel->count++;
    }
    fclose(file);
}

unsigned int VCI_OpenDevice(unsigned int type, unsigned int index, unsigned int reserved)
{
    (void)reserved;
    if (type != 4 || index != 0) return 0;
    pthread_mutex_lock(&lock);
    device_open = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned int VCI_CloseDevice(unsigned int type, unsigned int index)
{
    pthread_mutex_lock(&lock);
    if (type == 4 && index == 0) {
        for (int can = 0; can < 2; can++) {
            stop(&channels[can]);
            channels[can].initialised = 0;
        }
        device_open = 0;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned int VCI_InitCAN(unsigned int type, unsigned int index, unsigned int can, VciInitConfig *config)
{
    pthread_mutex_lock(&lock);
    Channel *channel = find(type, index, can);
    if (channel) {
        channel->config = *config;
        channel->initialised = 1;
    }
    pthread_mutex_unlock(&lock);
    return channel != NULL;
}

unsigned int VCI_StartCAN(unsigned int type, unsigned int index, unsigned int can)
{
    pthread_mutex_lock(&lock);
    Channel *channel = find(type, index, can);
    int ok = channel && channel->initialised;
    if (ok) {
        stop(channel);
        load(channel);
        channel->start = now();
        channel->started = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

unsigned int VCI_ResetCAN(unsigned int type, unsigned int index, unsigned int can)
{
    pthread_mutex_lock(&lock);
    Channel *channel = find(type, index, can);
    if (channel) stop(channel);
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned int VCI_Receive(unsigned int type, unsigned int index, unsigned int can, VciCanObj *receive,
                         unsigned int length, int waitTime)
{
    unsigned int filled = 0;
    pthread_mutex_lock(&lock);
    Channel *channel = find(type, index, can);
    int started = channel && channel->started;
    if (started) {
        double elapsed = now() - channel->start;
        while (filled < length && channel->next < channel->count && channel->due[channel->next] <= elapsed) {
            receive[filled++] = channel->frames[channel->next++];
        }
    }
    pthread_mutex_unlock(&lock);
    if (filled == 0) wait_ms(waitTime);
    return started ? filled : 0xFFFFFFFFu;
}
