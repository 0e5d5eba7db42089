/*
 * Stand-in for the vendor's native GODEX driver ("Ezio64"), which can't be had here: a small
 * library, libEzio64.so, that does the driver's work on device files and TCP sockets for the
 * functions GodexPrinter calls.
 *
 * USB printers are the device paths named by the setting EZIO64_USB (paths separated by ':',
 * such as /dev/usb/lp0, or a pty bridged to a printer); a port given to OpenDriver is a path too.
 * The driver's port numbers (openport) are those same paths, numbered from 0 in the order listed.
 * OpenNet connects to a printer over TCP; that socket is then the open device.
 *
 * Build: gcc -shared -fPIC -o stubs/libEzio64.so stubs/ezio64.c
 */
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <termios.h>
#include <unistd.h>

#define ID_SIZE 100       /* GodexPrinter's id and version buffers hold 100 bytes */
#define EMPTY_WAIT_MS 200 /* an empty read waits this long: the caller counts it as idle time */

static int device = -1;
static const char *next_usb;

/* Copies the next existing path of EZIO64_USB into buf; 1 while one is found. */
static int find_usb(char *buf)
{
    while (next_usb && *next_usb) {
        const char *end = strchr(next_usb, ':');
        size_t len = end ? (size_t)(end - next_usb) : strlen(next_usb);
        const char *path = next_usb;
        next_usb = end ? end + 1 : NULL;
        if (len == 0 || len >= ID_SIZE)
            continue;
        memcpy(buf, path, len);
        buf[len] = '\0';
        if (access(buf, F_OK) == 0)
            return 1;
    }
    buf[0] = '\0';
    return 0;
}

int FindFirstUSB(char *buf)
{
    next_usb = getenv("EZIO64_USB");
    return find_usb(buf);
}

int FindNextUSB(char *buf)
{
    return find_usb(buf);
}

static int open_device(const char *path)
{
    if (device >= 0)
        close(device);
    device = open(path, O_RDWR | O_NOCTTY);
    if (device < 0)
        return 0;
    struct termios tio;
    if (tcgetattr(device, &tio) == 0) {
        cfmakeraw(&tio);
        tcsetattr(device, TCSANOW, &tio);
    }
    return 1;
}

int OpenUSB(const char *id)
{
    return open_device(id);
}

int OpenDriver(const char *name)
{
    return open_device(name);
}

void closeport(void)
{
    if (device >= 0)
        close(device);
    device = -1;
}

/* Opens port n, the n-th path of EZIO64_USB counted from 0: 1 when it opened, 0 when not. */
int openport(int n)
{
    const char *path = getenv("EZIO64_USB");
    for (; path && n > 0; n--) {
        path = strchr(path, ':');
        if (path)
            path++;
    }
    size_t len = path && n == 0 ? strcspn(path, ":") : 0;
    if (len == 0 || len >= ID_SIZE)
        return 0;
    char buf[ID_SIZE];
    memcpy(buf, path, len);
    buf[len] = '\0';
    return open_device(buf);
}

/* Connects to ip:port (port in decimal) over TCP: 1 when connected, 0 when not. */
int OpenNet(const char *ip, const char *port)
{
    closeport();
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *found;
    if (getaddrinfo(ip, port, &hints, &found) != 0)
        return 0;
    for (struct addrinfo *a = found; a && device < 0; a = a->ai_next) {
        device = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (device >= 0 && connect(device, a->ai_addr, a->ai_addrlen) != 0)
            closeport();
    }
    freeaddrinfo(found);
    return device >= 0;
}

static int write_all(const char *data, size_t len)
{
    while (len > 0) {
        ssize_t n = write(device, data, len);
        if (n <= 0)
            return 0;
        data += n;
        len -= (size_t)n;
    }
    return 1;
}

int sendcommand(const char *cmd)
{
    if (device < 0)
        return 0;
    return write_all(cmd, strlen(cmd)) && write_all("\r\n", 2);
}

void sendbuf(const char *data, int length)
{
    if (device >= 0 && length > 0)
        write_all(data, (size_t)length);
}

/* Sets a serial device's speed: 1 when set, 0 when no tty is open or termios has no such speed. */
int setbaudrate(int baud)
{
    static const struct { int baud; speed_t speed; } speeds[] = {
        { 50, B50 }, { 75, B75 }, { 110, B110 }, { 134, B134 }, { 150, B150 }, { 200, B200 },
        { 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 1800, B1800 }, { 2400, B2400 },
        { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 },
        { 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 }, { 460800, B460800 },
        { 921600, B921600 },
    };
    struct termios tio;
    if (device < 0 || tcgetattr(device, &tio) != 0)
        return 0;
    for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
        if (speeds[i].baud == baud)
            return cfsetispeed(&tio, speeds[i].speed) == 0 && cfsetospeed(&tio, speeds[i].speed) == 0
                && tcsetattr(device, TCSANOW, &tio) == 0;
    return 0;
}

/* What the device has sent, up to len bytes; 0 when nothing came within EMPTY_WAIT_MS. */
int RcvBuf(char *buf, int len)
{
    if (device < 0 || len <= 0) {
        usleep(EMPTY_WAIT_MS * 1000);
        return 0;
    }
    struct pollfd p = { .fd = device, .events = POLLIN };
    int ready = poll(&p, 1, EMPTY_WAIT_MS);
    ssize_t n = ready > 0 && (p.revents & POLLIN) ? read(device, buf, (size_t)len) : 0;
    if (n > 0)
        return (int)n;
    if (ready > 0)
        usleep(EMPTY_WAIT_MS * 1000); /* hung up or failed: still an empty read's wait */
    return 0;
}

void GetDllVersion(char *buf)
{
    snprintf(buf, ID_SIZE, "Ezio64 stand-in 1.0");
}

/* Sends the firmware file to the open device: 1 when sent, 0 when not. */
int Download_FW(const char *file)
{
    FILE *f = device >= 0 ? fopen(file, "rb") : NULL;
    if (!f)
        return 0;
    char chunk[4096];
    size_t n;
    int ok = 1;
    while (ok && (n = fread(chunk, 1, sizeof chunk, f)) > 0)
        ok = write_all(chunk, n);
    ok = ok && !ferror(f);
    fclose(f);
    return ok;
}
