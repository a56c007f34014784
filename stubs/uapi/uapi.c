/* STAND-IN: dralefen-uapi.dll, the driver API of the card printer's Windows driver, for Mono on
 * Linux (tests and the example only). A session is a loopback TCP connection to the stand-in
 * printer at the port VELSATO_PRINTERS gives the DC's printer (see ../gdi/gdi32.h).
 * Calls return 0 on success, else an error code below.
 * Build: gcc -shared -fPIC -o libdralefen-uapi.so uapi.c */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>
#include "../gdi/gdi32.h"

#define UAPI_ERR_PARAM 1      /* no DC, session or buffer, or bad lengths */
#define UAPI_ERR_PRINTER 2    /* the DC's printer has no port: not a printer of this driver */
#define UAPI_ERR_CONNECT 3    /* the printer does not answer */
#define UAPI_ERR_IO 4         /* send failed, or the read timed out or the printer went away */
#define READ_TIMEOUT_S 5

int EnableCommunications(void *hdc, int **session)
{
    GdiDC *dc = hdc;
    struct sockaddr_in addr;
    struct timeval tv;
    int port, fd;
    if (dc == NULL || session == NULL)
        return UAPI_ERR_PARAM;
    port = gdi_printer_port(dc->device);
    if (port <= 0)
        return UAPI_ERR_PRINTER;
    fd = socket(AF_INET, SOCK_STREAM, 0);
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)port);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0)
    {
        if (fd >= 0)
            close(fd);
        return UAPI_ERR_CONNECT;
    }
    tv.tv_sec = READ_TIMEOUT_S;
    tv.tv_usec = 0;
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    *session = malloc(sizeof(int));
    **session = fd;
    return 0;
}

int DisableCommunications(int *session)
{
    if (session == NULL)
        return UAPI_ERR_PARAM;
    close(*session);
    free(session);
    return 0;
}

int SendData(int *session, const unsigned char *data, int len)
{
    ssize_t n;
    if (session == NULL || data == NULL || len < 0)
        return UAPI_ERR_PARAM;
    while (len > 0)
    {
        n = send(*session, data, (size_t)len, MSG_NOSIGNAL);
        if (n > 0)
        {
            data += n;
            len -= (int)n;
        }
        else if (n == 0 || errno != EINTR)
            return UAPI_ERR_IO;
    }
    return 0;
}

/* Reads at least minLen and at most maxLen bytes; *readLen is the number read. A signal (Mono's
 * garbage collector sends them) breaks a recv with a timeout even under SA_RESTART: read on. */
int ReadData(int *session, unsigned char *data, int minLen, int maxLen, int *readLen)
{
    ssize_t n;
    if (session == NULL || data == NULL || readLen == NULL || minLen > maxLen)
        return UAPI_ERR_PARAM;
    for (*readLen = 0; *readLen < minLen; )
    {
        n = recv(*session, data + *readLen, (size_t)(maxLen - *readLen), 0);
        if (n > 0)
            *readLen += (int)n;
        else if (n == 0 || errno != EINTR)
            return UAPI_ERR_IO;
    }
    return 0;
}
