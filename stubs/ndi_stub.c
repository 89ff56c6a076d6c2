/*
 * Stand-in for the native NDI Runtime 6 (Processing.NDI.Lib.x64.dll), which no package registry
 * serves. It is not the real runtime and talks to no network. Its "network" is the folder named
 * by the environment variable NDI_STUB_SOURCES: each file NAME.ppm there (binary PPM, P6, maxval
 * 255) is a sender called NAME whose video is that picture, sent at 30000/1001 frames a second.
 * Only the entry points that src/Program.cs declares are here, with the layouts of its structs.
 * Build: gcc -shared -fPIC -o Processing.NDI.Lib.x64.dll ndi_stub.c
 */
#define _POSIX_C_SOURCE 200809L
#include <dirent.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct
{
    const char *name;
    const char *url;
} ndi_source;

typedef struct
{
    ndi_source source;
    int color_format;
    int bandwidth;
    bool allow_video_fields;
    const char *receiver_name;
} ndi_recv_create_v3_settings;

typedef struct
{
    int xres;
    int yres;
    uint32_t fourcc;
    int frame_rate_n;
    int frame_rate_d;
    float picture_aspect_ratio;
    int frame_format_type;
    int64_t timecode;
    uint8_t *data;
    int line_stride_bytes;
    const char *metadata;
    int64_t timestamp;
} ndi_video_frame_v2;

typedef struct
{
    char **names;
    uint32_t count;
} name_list;

typedef struct
{
    char *folder;
    name_list handed;
    ndi_source *sources;
} finder;

typedef struct
{
    char *path;
    int64_t start_ns;
    int64_t next_frame;
} receiver;

/* One frame lasts 1001/30000 s, so three frames last 100100000 ns. */
#define THREE_FRAMES_NS 100100000

static int64_t frame_time(const receiver *r, int64_t frame)
{
    return r->start_ns + frame * THREE_FRAMES_NS / 3;
}

static int64_t now_ns(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec * 1000000000LL + now.tv_nsec;
}

static void sleep_until(int64_t when)
{
    int64_t left = when - now_ns();
    if (left > 0)
    {
        struct timespec wait = { left / 1000000000LL, left % 1000000000LL };
        nanosleep(&wait, NULL);
    }
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static void free_list(name_list *list)
{
    for (uint32_t i = 0; i < list->count; i++)
    {
        free(list->names[i]);
    }
    free(list->names);
    list->names = NULL;
    list->count = 0;
}

/* The senders in the folder now: the names of its .ppm files without the extension, sorted. */
static name_list scan(const char *folder)
{
    name_list list = { NULL, 0 };
    DIR *dir = opendir(folder);
    if (dir == NULL)
    {
        return list;
    }
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL)
    {
        size_t length = strlen(entry->d_name);
        if (length <= 4 || strcmp(entry->d_name + length - 4, ".ppm") != 0)
        {
            continue;
        }
        list.names = realloc(list.names, (list.count + 1) * sizeof(char *));
        list.names[list.count++] = strndup(entry->d_name, length - 4);
    }
    closedir(dir);
    if (list.count > 1)
    {
        qsort(list.names, list.count, sizeof(char *), compare_names);
    }
    return list;
}

static bool same_list(const name_list *a, const name_list *b)
{
    if (a->count != b->count)
    {
        return false;
    }
    for (uint32_t i = 0; i < a->count; i++)
    {
        if (strcmp(a->names[i], b->names[i]) != 0)
        {
            return false;
        }
    }
    return true;
}

/* Reads a P6 picture with maxval 255 as B,G,R,255 pixels; NULL when it is gone or no such picture. */
static uint8_t *read_picture(const char *path, int *width, int *height)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL)
    {
        return NULL;
    }
    uint8_t *pixels = NULL;
    int maxval = 0;
    if (fscanf(file, "P6 %d %d %d", width, height, &maxval) == 3
        && maxval == 255 && *width > 0 && *height > 0 && fgetc(file) != EOF)
    {
        size_t count = (size_t)*width * (size_t)*height;
        uint8_t *rgb = malloc(count * 3);
        pixels = malloc(count * 4);
        if (rgb != NULL && pixels != NULL && fread(rgb, 3, count, file) == count)
        {
            for (size_t i = 0; i < count; i++)
            {
                pixels[i * 4] = rgb[i * 3 + 2];
                pixels[i * 4 + 1] = rgb[i * 3 + 1];
                pixels[i * 4 + 2] = rgb[i * 3];
                pixels[i * 4 + 3] = 255;
            }
        }
        else
        {
            free(pixels);
            pixels = NULL;
        }
        free(rgb);
    }
    fclose(file);
    return pixels;
}

bool NDIlib_initialize(void)
{
    return true;
}

void NDIlib_destroy(void)
{
}

void *NDIlib_find_create_v2(const void *settings)
{
    (void)settings;
    const char *folder = getenv("NDI_STUB_SOURCES");
    DIR *dir = folder == NULL ? NULL : opendir(folder);
    if (dir == NULL)
    {
        return NULL;
    }
    closedir(dir);
    finder *f = calloc(1, sizeof(finder));
    f->folder = strdup(folder);
    return f;
}

void NDIlib_find_destroy(void *instance)
{
    finder *f = instance;
    free_list(&f->handed);
    free(f->sources);
    free(f->folder);
    free(f);
}

const ndi_source *NDIlib_find_get_current_sources(void *instance, uint32_t *count)
{
    finder *f = instance;
    free_list(&f->handed);
    free(f->sources);
    f->handed = scan(f->folder);
    f->sources = calloc(f->handed.count + 1, sizeof(ndi_source));
    for (uint32_t i = 0; i < f->handed.count; i++)
    {
        f->sources[i].name = f->handed.names[i];
    }
    *count = f->handed.count;
    return f->sources;
}

/* True as soon as the folder's list differs from the one last handed out; false after timeout_ms. */
bool NDIlib_find_wait_for_sources(void *instance, uint32_t timeout_ms)
{
    finder *f = instance;
    int64_t deadline = now_ns() + timeout_ms * 1000000LL;
    for (;;)
    {
        name_list now = scan(f->folder);
        bool changed = !same_list(&now, &f->handed);
        free_list(&now);
        if (changed)
        {
            return true;
        }
        int64_t left = deadline - now_ns();
        if (left <= 0)
        {
            return false;
        }
        sleep_until(now_ns() + (left < 10000000 ? left : 10000000));
    }
}

void *NDIlib_recv_create_v3(const ndi_recv_create_v3_settings *settings)
{
    const char *folder = getenv("NDI_STUB_SOURCES");
    if (folder == NULL)
    {
        return NULL;
    }
    receiver *r = calloc(1, sizeof(receiver));
    size_t size = strlen(folder) + strlen(settings->source.name) + 6;
    r->path = malloc(size);
    snprintf(r->path, size, "%s/%s.ppm", folder, settings->source.name);
    r->start_ns = now_ns();
    return r;
}

void NDIlib_recv_destroy(void *instance)
{
    receiver *r = instance;
    free(r->path);
    free(r);
}

/* Returns 1 with a video frame when the sender's next frame falls within timeout_ms, else 0. */
int NDIlib_recv_capture_v2(void *instance, ndi_video_frame_v2 *video, void *audio,
    void *metadata, uint32_t timeout_ms)
{
    (void)audio;
    (void)metadata;
    receiver *r = instance;
    int64_t now = now_ns();
    int64_t deadline = now + timeout_ms * 1000000LL;
    int64_t frame = r->next_frame;
    if (frame_time(r, frame) < now)
    {
        /* A live sender does not wait: frames that were not captured in time are gone. */
        frame = ((now - r->start_ns) * 3 + THREE_FRAMES_NS - 1) / THREE_FRAMES_NS;
    }
    if (frame_time(r, frame) > deadline)
    {
        sleep_until(deadline);
        return 0;
    }
    sleep_until(frame_time(r, frame));
    r->next_frame = frame + 1;

    int width = 0;
    int height = 0;
    uint8_t *pixels = read_picture(r->path, &width, &height);
    if (pixels == NULL)
    {
        sleep_until(deadline);
        return 0;
    }
    memset(video, 0, sizeof(*video));
    video->xres = width;
    video->yres = height;
    video->fourcc = 'B' | ('G' << 8) | ('R' << 16) | ((uint32_t)'A' << 24);
    video->frame_rate_n = 30000;
    video->frame_rate_d = 1001;
    video->picture_aspect_ratio = (float)width / (float)height;
    video->frame_format_type = 1; /* progressive */
    video->timecode = frame_time(r, frame) / 100;
    video->timestamp = video->timecode;
    video->data = pixels;
    video->line_stride_bytes = width * 4;
    return 1;
}

void NDIlib_recv_free_video_v2(void *instance, const ndi_video_frame_v2 *video)
{
    (void)instance;
    free(video->data);
}
