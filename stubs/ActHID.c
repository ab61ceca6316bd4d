/*
 * Stand-in, for Linux, for the vendor's HID flashing library (ActHID.dll) and the parts behind it
 * (USB dongle, wired headset, wireless speaker and its DSP), and for the few Windows calls that Mono
 * on Linux lacks: kernel32's CreateFileMapping and MapViewOfFile, and user32's
 * RegisterDeviceNotification. It is not the vendor's code.
 *
 * The parts' state is the plain text file named by ACTHID_STATE, one "key=value" a line:
 * dongle_vid, dongle_pid, dongle_version, headset_vid, headset_pid, headset_version,
 * speaker_version, dsp_version, linked (0 or 1), charging (0 or 1). A part whose lines are missing
 * is not plugged in. The file is read again on each call, and a flash writes the new version in it.
 * A firmware image's first line is the version it installs, major.minor.build.
 */
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAPPING_NAME "ACTIONS_EXE_HID"
#define MAPPING_SIZE 128
#define HANDLE_DONGLE ((void *)1)
#define HANDLE_HEADSET ((void *)2)

static void *initialised_part;

static int read_state(const char *key, char *value, size_t size)
{
    const char *path = getenv("ACTHID_STATE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];
    int found = 0;
    if (!file)
        return 0;
    while (!found && fgets(line, sizeof line, file))
    {
        char *equals = strchr(line, '=');
        if (!equals)
            continue;
        *equals = '\0';
        if (strcmp(line, key) == 0)
        {
            snprintf(value, size, "%s", equals + 1);
            value[strcspn(value, "\r\n")] = '\0';
            found = 1;
        }
    }
    fclose(file);
    return found;
}

static int write_state(const char *key, const char *value)
{
    const char *path = getenv("ACTHID_STATE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char text[8192] = "", line[256], temporary[4096];
    size_t keylen = strlen(key);
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file))
    {
        if (strncmp(line, key, keylen) == 0 && line[keylen] == '=')
            snprintf(line, sizeof line, "%s=%s\n", key, value);
        strncat(text, line, sizeof text - strlen(text) - 1);
    }
    fclose(file);
    /* The new state replaces the file whole, so that a reader never sees it half written. */
    snprintf(temporary, sizeof temporary, "%s.new", path);
    file = fopen(temporary, "w");
    if (!file)
        return 0;
    fputs(text, file);
    return fclose(file) == 0 && rename(temporary, path) == 0;
}

static int flag(const char *key)
{
    char value[16];
    return read_state(key, value, sizeof value) && atoi(value) != 0;
}

static int version(const char *part, unsigned char *buffer, int length)
{
    char key[32], value[64];
    unsigned major, minor, build;
    snprintf(key, sizeof key, "%s_version", part);
    if (length < 3 || !read_state(key, value, sizeof value) || sscanf(value, "%u.%u.%u", &major, &minor, &build) != 3)
        return 0;
    memset(buffer, 0, length);
    buffer[0] = major;
    buffer[1] = minor;
    buffer[2] = build;
    return 1;
}

static int present(const char *part, unsigned short vid, unsigned short pid)
{
    char key[32], value[64];
    unsigned char buffer[4];
    snprintf(key, sizeof key, "%s_vid", part);
    if (!read_state(key, value, sizeof value) || strtoul(value, NULL, 16) != vid)
        return 0;
    snprintf(key, sizeof key, "%s_pid", part);
    if (!read_state(key, value, sizeof value) || strtoul(value, NULL, 16) != pid)
        return 0;
    return version(part, buffer, sizeof buffer);
}

static const char *part_name(void *handle)
{
    return handle == HANDLE_DONGLE ? "dongle" : handle == HANDLE_HEADSET ? "headset" : NULL;
}

static int attached(void *handle)
{
    unsigned char buffer[4];
    return part_name(handle) && version(part_name(handle), buffer, sizeof buffer);
}

static int linked(void *handle)
{
    unsigned char buffer[4];
    return handle == HANDLE_DONGLE && attached(handle) && version("speaker", buffer, sizeof buffer) && flag("linked");
}

static void write_status(const char *format, ...)
{
    int fd = shm_open("/" MAPPING_NAME, O_RDWR | O_CREAT, 0600);
    char *memory;
    va_list args;
    if (fd < 0 || ftruncate(fd, MAPPING_SIZE) != 0)
        return;
    memory = mmap(NULL, MAPPING_SIZE, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    if (memory == MAP_FAILED)
        return;
    va_start(args, format);
    vsnprintf(memory, MAPPING_SIZE, format, args);
    va_end(args);
    munmap(memory, MAPPING_SIZE);
}

void *OpenDevice(unsigned short vid, unsigned short pid, int index)
{
    if (present("dongle", vid, pid))
        return HANDLE_DONGLE;
    if (present("headset", vid, pid))
        return HANDLE_HEADSET;
    return NULL;
}

int GetDongleVersionEx(void *handle, unsigned char *buffer, int length)
{
    return handle == HANDLE_DONGLE && version("dongle", buffer, length);
}

int GetVersionEx(void *handle, unsigned char *buffer, int length)
{
    if (handle == HANDLE_HEADSET)
        return version("headset", buffer, length);
    return linked(handle) && version("speaker", buffer, length);
}

int GetDSPFWVersionEx(void *handle, unsigned char *buffer, int length)
{
    return linked(handle) && version("dsp", buffer, length);
}

int GetWirelessConnectionStatus(void *handle, int *connected)
{
    if (handle != HANDLE_DONGLE || !attached(handle))
        return 0;
    *connected = linked(handle);
    return 1;
}

int GetDeviceChargingStatus(void *handle, unsigned char *status)
{
    if (!linked(handle))
        return 0;
    *status = flag("charging");
    return 1;
}

void Delay(float milliseconds)
{
    usleep((useconds_t)(milliseconds * 1000));
}

void ActHID_IniDev(unsigned short vid, unsigned short pid, unsigned char *report_ids, unsigned char *report_nums)
{
    initialised_part = OpenDevice(vid, pid, 0);
    write_status(initialised_part ? "ActHID_IniDev:Success" : "ActHID_IniDev:Fail");
}

/* index 0 flashes the part last initialised; 1 the speaker and 3 the DSP, through the dongle. */
int ActHID_DownFW(const char *path, int index)
{
    const char *part = index == 0 ? part_name(initialised_part) : index == 1 ? "speaker" : index == 3 ? "dsp" : NULL;
    FILE *image = fopen(path, "r");
    char line[64], key[32];
    unsigned major, minor, build;
    int progress;
    if (!image)
        return 0;
    if (!fgets(line, sizeof line, image) || sscanf(line, "%u.%u.%u", &major, &minor, &build) != 3)
        part = NULL;
    fclose(image);
    if (!part || (index != 0 && !linked(initialised_part)) || !attached(initialised_part))
        return 0;
    for (progress = 0; progress <= 100; progress += 10)
    {
        write_status("%d", progress);
        Delay(250);
    }
    snprintf(key, sizeof key, "%s_version", part);
    snprintf(line, sizeof line, "%u.%u.%u", major, minor, build);
    return write_state(key, line);
}

void *CreateFileMappingA(int file, void *attributes, unsigned protect, unsigned size_high, unsigned size_low, const char *name)
{
    char shm_name[256];
    int fd;
    snprintf(shm_name, sizeof shm_name, "/%s", name);
    fd = shm_open(shm_name, O_RDWR | O_CREAT, 0600);
    if (fd < 0)
        return NULL;
    if (ftruncate(fd, size_low) != 0)
    {
        close(fd);
        return NULL;
    }
    return (void *)(intptr_t)(fd + 1);
}

void *MapViewOfFile(void *mapping, unsigned access, unsigned offset_high, unsigned offset_low, unsigned length)
{
    int fd = (int)(intptr_t)mapping - 1;
    struct stat status;
    void *memory;
    if (fstat(fd, &status) != 0)
        return NULL;
    memory = mmap(NULL, length ? length : (size_t)status.st_size, PROT_READ | PROT_WRITE, MAP_SHARED, fd, offset_low);
    return memory == MAP_FAILED ? NULL : memory;
}

/* Linux sends no WM_DEVICECHANGE: the registration is accepted and nothing more. */
void *RegisterDeviceNotificationW(void *recipient, void *filter, unsigned flags)
{
    return recipient ? filter : NULL;
}
