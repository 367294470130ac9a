/*
 * Stand-in for the Win32 serial calls that WMComms' ComPortNative imports from kernel32.dll
 * (CreateFileA, ReadFile, WriteFile, CloseHandle, GetCommState, SetCommState, SetCommTimeouts,
 * Sleep) and for msvcrt's new/delete, so the library runs under Mono on Linux. A port name such as
 * "\\.\COM1" opens the file COM1 in the folder that the environment variable WMCOMMS_PORT_DIR
 * names (by default /dev); socat links one end of a pty pair there. WMComms.dll.config maps the
 * DLLs here.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    uint32_t ReadIntervalTimeout;
    uint32_t ReadTotalTimeoutMultiplier;
    uint32_t ReadTotalTimeoutConstant;
    uint32_t WriteTotalTimeoutMultiplier;
    uint32_t WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
    uint32_t DCBlength;
    uint32_t BaudRate;
    uint32_t Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits;
    char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

/* The handle is a heap block: CloseHandle closes the device and frees the block, as Win32 releases
 * a kernel handle; it is not the caller's to delete. */
typedef struct {
    int fd;
    COMMTIMEOUTS timeouts;
} Port;

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

void *new(uint32_t size) { return malloc(size ? size : 1); }
void delete(void *block) { free(block); }
void Sleep(uint32_t ms) { usleep(ms * 1000U); }

void *CreateFileA(const char *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *templ)
{
    const char *dir = getenv("WMCOMMS_PORT_DIR");
    const char *base = strrchr(name, '\\');
    char path[4096];
    Port *port;
    int fd;

    snprintf(path, sizeof path, "%s/%s", dir && *dir ? dir : "/dev", base ? base + 1 : name);
    fd = open(path, O_RDWR | O_NOCTTY);
    if (fd < 0)
        return INVALID_HANDLE_VALUE;
    port = new(sizeof(Port));
    memset(port, 0, sizeof(Port));
    port->fd = fd;
    return port;
}

int CloseHandle(void *handle)
{
    int closed = close(((Port *)handle)->fd) == 0;
    free(handle);
    return closed;
}

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* Waits for the count asked for, up to the total timeout, or the interval timeout after a byte. */
int ReadFile(void *handle, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
    Port *port = handle;
    COMMTIMEOUTS *t = &port->timeouts;
    long long deadline = now_ms() + t->ReadTotalTimeoutConstant + (long long)t->ReadTotalTimeoutMultiplier * count;
    uint32_t got = 0;

    while (got < count) {
        long long wait = deadline - now_ms();
        struct pollfd p = { port->fd, POLLIN, 0 };
        ssize_t n;
        int ready;

        if (got > 0 && t->ReadIntervalTimeout > 0 && t->ReadIntervalTimeout < wait)
            wait = t->ReadIntervalTimeout;
        if (wait <= 0)
            break;
        /* Mono's signals (its garbage collector stops threads with them) interrupt the wait. */
        ready = poll(&p, 1, (int)wait);
        if (ready < 0 && errno == EINTR)
            continue;
        if (ready <= 0)
            break;
        n = read(port->fd, (char *)buffer + got, count - got);
        if (n < 0 && errno != EAGAIN && errno != EINTR)
            return 0;
        if (n > 0)
            got += (uint32_t)n;
    }
    *read_count = got;
    return 1;
}

int WriteFile(void *handle, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    ssize_t n = write(((Port *)handle)->fd, buffer, count);
    if (n < 0)
        return 0;
    *written = (uint32_t)n;
    return 1;
}

static const struct { uint32_t rate; speed_t speed; } rates[] = {
    { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 },
    { 19200, B19200 }, { 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 },
};

int GetCommState(void *handle, DCB *dcb)
{
    struct termios tio;
    speed_t speed;
    size_t i;

    if (tcgetattr(((Port *)handle)->fd, &tio) != 0)
        return 0;
    speed = cfgetospeed(&tio);
    dcb->BaudRate = 0;
    for (i = 0; i < sizeof rates / sizeof rates[0]; i++)
        if (rates[i].speed == speed)
            dcb->BaudRate = rates[i].rate;
    dcb->ByteSize = 8;
    dcb->Parity = (tio.c_cflag & PARENB) ? ((tio.c_cflag & PARODD) ? 1 : 2) : 0;
    dcb->StopBits = (tio.c_cflag & CSTOPB) ? 2 : 0;
    return 1;
}

/* Raw 8-bit mode with the DCB's baud rate, parity (0 none, 1 odd, 2 even) and stop bits (0 one, 2 two). */
int SetCommState(void *handle, const DCB *dcb)
{
    struct termios tio;
    size_t i;

    if (tcgetattr(((Port *)handle)->fd, &tio) != 0)
        return 0;
    cfmakeraw(&tio);
    for (i = 0; i < sizeof rates / sizeof rates[0]; i++)
        if (rates[i].rate == dcb->BaudRate)
            cfsetspeed(&tio, rates[i].speed);
    tio.c_cflag &= ~(PARENB | PARODD | CSTOPB);
    if (dcb->Parity == 1)
        tio.c_cflag |= PARENB | PARODD;
    else if (dcb->Parity == 2)
        tio.c_cflag |= PARENB;
    if (dcb->StopBits == 2)
        tio.c_cflag |= CSTOPB;
    tio.c_cflag |= CLOCAL | CREAD;
    return tcsetattr(((Port *)handle)->fd, TCSANOW, &tio) == 0;
}

int SetCommTimeouts(void *handle, const COMMTIMEOUTS *timeouts)
{
    ((Port *)handle)->timeouts = *timeouts;
    return 1;
}
