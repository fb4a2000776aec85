/* Plain stand-in for the USB receiver behind libusb-1.0, on Linux. Built as libusb-1.0.so.0,
   with only the entry points stubs/LibUsbDotNet calls. The device is there while a FIFO named
   usb-VVVV-PPPP (VID and PID in hex) is in the working folder; opening it opens the FIFO for
   reading, and bulk reads on endpoint 0x81 give what has been written into it. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

#define LIBUSB_ERROR_INVALID_PARAM -2
#define LIBUSB_ERROR_NO_DEVICE -4
#define LIBUSB_ERROR_TIMEOUT -7
#define VIDEO_ENDPOINT 0x81
#define BUS_NUMBER 1
#define DEVICE_ADDRESS 2

struct device {
    char path[32];
    int vid;
    int pid;
};

struct handle {
    char path[32];
    int fd;
    dev_t dev;
    ino_t ino;
};

/* The one device the last listing found; handles keep their own copy of the path. */
static struct device g_device;
static int g_context;

/* Finds the first FIFO named usb-VVVV-PPPP in the working folder. */
static int find_device(struct device *found)
{
    DIR *dir = opendir(".");
    struct dirent *entry;
    int ok = 0;
    if (!dir)
        return 0;
    while (!ok && (entry = readdir(dir)) != NULL) {
        unsigned vid, pid;
        int end = 0;
        struct stat st;
        if (sscanf(entry->d_name, "usb-%4x-%4x%n", &vid, &pid, &end) == 2 && end == 13 &&
            entry->d_name[end] == '\0' && stat(entry->d_name, &st) == 0 && S_ISFIFO(st.st_mode)) {
            snprintf(found->path, sizeof(found->path), "%s", entry->d_name);
            found->vid = (int)vid;
            found->pid = (int)pid;
            ok = 1;
        }
    }
    closedir(dir);
    return ok;
}

int libusb_init(void **ctx)
{
    *ctx = &g_context;
    return 0;
}

void libusb_exit(void *ctx)
{
    (void)ctx;
}

ssize_t libusb_get_device_list(void *ctx, struct device ***list)
{
    struct device **devs = calloc(2, sizeof(*devs));
    (void)ctx;
    *list = devs;
    if (!devs)
        return -1;
    if (!find_device(&g_device))
        return 0;
    devs[0] = &g_device;
    return 1;
}

void libusb_free_device_list(struct device **list, int unref)
{
    (void)unref;
    free(list);
}

/* bLength, bDescriptorType, bcdUSB, class, subclass, protocol, bMaxPacketSize0, idVendor,
   idProduct, bcdDevice, three string indexes, bNumConfigurations. */
int libusb_get_device_descriptor(struct device *dev, unsigned char *desc)
{
    memset(desc, 0, 18);
    desc[0] = 18;
    desc[1] = 1;
    desc[2] = 0x00;
    desc[3] = 0x02;
    desc[7] = 64;
    desc[8] = (unsigned char)dev->vid;
    desc[9] = (unsigned char)(dev->vid >> 8);
    desc[10] = (unsigned char)dev->pid;
    desc[11] = (unsigned char)(dev->pid >> 8);
    desc[17] = 1;
    return 0;
}

/* Configuration 1 with one interface: bLength, bDescriptorType, wTotalLength, bNumInterfaces,
   bConfigurationValue. */
int libusb_get_active_config_descriptor(struct device *dev, unsigned char **config)
{
    unsigned char *c = calloc(1, 64);
    (void)dev;
    if (!c)
        return -1;
    c[0] = 9;
    c[1] = 2;
    c[2] = 9 + 9 + 7;
    c[4] = 1;
    c[5] = 1;
    *config = c;
    return 0;
}

void libusb_free_config_descriptor(unsigned char *config)
{
    free(config);
}

unsigned char libusb_get_bus_number(struct device *dev)
{
    (void)dev;
    return BUS_NUMBER;
}

unsigned char libusb_get_device_address(struct device *dev)
{
    (void)dev;
    return DEVICE_ADDRESS;
}

int libusb_open(struct device *dev, struct handle **out)
{
    struct handle *h = calloc(1, sizeof(*h));
    struct stat st;
    if (!h)
        return -1;
    snprintf(h->path, sizeof(h->path), "%s", dev->path);
    /* Non-blocking, so the open does not wait for a writer. */
    h->fd = open(h->path, O_RDONLY | O_NONBLOCK);
    if (h->fd < 0 || fstat(h->fd, &st) != 0) {
        if (h->fd >= 0)
            close(h->fd);
        free(h);
        return LIBUSB_ERROR_NO_DEVICE;
    }
    h->dev = st.st_dev;
    h->ino = st.st_ino;
    *out = h;
    return 0;
}

void libusb_close(struct handle *h)
{
    if (!h)
        return;
    close(h->fd);
    free(h);
}

int libusb_set_configuration(struct handle *h, int configuration)
{
    (void)h;
    return configuration == 1 ? 0 : LIBUSB_ERROR_INVALID_PARAM;
}

int libusb_claim_interface(struct handle *h, int interface_number)
{
    (void)h;
    return interface_number == 0 ? 0 : LIBUSB_ERROR_INVALID_PARAM;
}

int libusb_release_interface(struct handle *h, int interface_number)
{
    (void)h;
    return interface_number == 0 ? 0 : LIBUSB_ERROR_INVALID_PARAM;
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* The device is gone once its FIFO is no longer in the working folder. */
static int still_there(const struct handle *h)
{
    struct stat st;
    return stat(h->path, &st) == 0 && st.st_dev == h->dev && st.st_ino == h->ino;
}

/* Waits in short steps, so a removed FIFO is seen at once; a timeout of 0 waits for ever. */
int libusb_bulk_transfer(struct handle *h, unsigned char endpoint, unsigned char *data, int length,
                         int *transferred, unsigned int timeout)
{
    long long deadline = now_ms() + timeout;
    *transferred = 0;
    if (endpoint != VIDEO_ENDPOINT)
        return LIBUSB_ERROR_INVALID_PARAM;
    while (1) {
        struct pollfd p = { h->fd, POLLIN, 0 };
        ssize_t n;
        if (!still_there(h))
            return LIBUSB_ERROR_NO_DEVICE;
        poll(&p, 1, 20);
        n = read(h->fd, data, (size_t)length);
        if (n > 0) {
            *transferred = (int)n;
            return 0;
        }
        /* 0 is no writer at the moment: wait as for no data. */
        if (n == 0)
            usleep(20000);
        else if (errno != EAGAIN && errno != EINTR)
            return LIBUSB_ERROR_NO_DEVICE;
        if (timeout != 0 && now_ms() >= deadline)
            return LIBUSB_ERROR_TIMEOUT;
    }
}
