/* Stand-in for ForgePerformance.NativeProbe.dll, the probe's renderer-bound companion. It hooks nothing:
   it counts the render events it is sent (frames, camera labels) and the time between them, counts down a
   capture by those frames, and samples the threads it is given by reading their /proc state. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <time.h>
#include <unistd.h>

enum { FRAME, LABEL, COUNTERS };
static const char *names[COUNTERS] = { "frame", "label" };
static uint64_t calls[COUNTERS], samples;
static double ms[COUNTERS], last;
static int capture_left, thread_count, interval;
static uint32_t threads[8];
static volatile int running;
static pthread_t sampler;

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1e3 + t.tv_nsec / 1e6;
}

/* Each event is charged the time since the one before it, as a pass ends where the next label starts. */
static void seen(int kind)
{
    double now = now_ms();
    if (last) ms[kind] += now - last;
    last = now;
    calls[kind]++;
}

void ProbeRenderEvent(int frame)
{
    seen(FRAME);
    if (capture_left > 0) capture_left--;
}

void ProbeRenderEventAndData(int camera_event, void *camera) { seen(LABEL); }

static void *sample(void *unused)
{
    char path[64];
    while (running) {
        for (int i = 0; i < thread_count; i++) {
            snprintf(path, sizeof path, "/proc/self/task/%u/stat", threads[i]);
            FILE *stat = fopen(path, "r");
            if (!stat) continue;
            if (fgetc(stat) != EOF) __atomic_add_fetch(&samples, 1, __ATOMIC_RELAXED);
            fclose(stat);
        }
        usleep(interval * 1000);
    }
    return 0;
}

/* The folder is where the real companion writes its captures; this one writes none. */
int ProbeStart(const uint16_t *folder, const uint32_t *ids, int count, int interval_ms)
{
    if (running || count <= 0) return 0;
    for (thread_count = 0; thread_count < count && thread_count < 8; thread_count++) threads[thread_count] = ids[thread_count];
    interval = interval_ms > 0 ? interval_ms : 1;
    running = 1;
    if (pthread_create(&sampler, 0, sample, 0) == 0) return 1;
    running = 0;
    return 0;
}

void ProbeStop(void)
{
    if (!running) return;
    running = 0;
    pthread_join(sampler, 0);
}

/* There is no Direct3D device behind the window here, so nothing is hooked. */
int ProbeInstallD3D(void *window) { return 0; }

int ProbeCapture(int frames)
{
    if (frames <= 0 || capture_left > 0) return 0;
    capture_left = frames;
    return 1;
}

int ProbeCaptureState(void) { return capture_left; }

/* Fills up to *count counters and sets *count to those written; returns how many there are. Nothing is
   drawn through this library, so it sees no instances or indices. */
int ProbeCounters(uint64_t *call_counts, double *call_ms, uint64_t *instances, uint64_t *indices, uint32_t *count)
{
    if (count) {
        if (*count > COUNTERS) *count = COUNTERS;
        for (uint32_t i = 0; i < *count; i++) call_counts[i] = calls[i], call_ms[i] = ms[i];
    }
    if (instances) *instances = 0;
    if (indices) *indices = 0;
    return COUNTERS;
}

const char *ProbeCounterName(int index) { return index >= 0 && index < COUNTERS ? names[index] : 0; }

uint64_t ProbeSamples(void) { return __atomic_load_n(&samples, __ATOMIC_RELAXED); }
