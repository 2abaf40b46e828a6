/*
 * Stand-in for ELZAB's native printer driver (ElzabDR.dll), which can't be had off Windows.
 * Built by TalreTix.csproj as libElzabDR.so beside TalreTix.exe, where Mono's DllImport of
 * "ElzabDR.dll" finds it. It holds only the nine calls that src/ElzabNative.cs declares.
 *
 * Each call after the connection sends the device one text line and reads one line back:
 * "NAME", "BEGIN <number>", "LINE <number> <lineFeed> <text>" and "END". The device answers
 * "0" or "0 <text>" when done, or a non-zero error number. The stand-in printer in
 * stubs/Printer speaks the other end, over TCP or through a serial device such as a socat pty.
 * Every call returns 0 on success, else one of the codes below or the device's number.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <termios.h>
#include <unistd.h>

enum { ERR_NO_CONNECTION = 1001, ERR_REFUSED = 1002, ERR_TIMEOUT = 1003, ERR_NO_ANSWER = 1004 };

static int device = -1, is_socket, timeout_ms = 1000, protocol;

int CommunicationEnd(void)
{
    if (device >= 0) close(device);
    device = -1;
    is_socket = 0;
    return 0;
}

int forceProtocol(int number)
{
    protocol = number;
    return 0;
}

/* A TCP connection to address:port, given up after timeout seconds. */
int CommunicationInit2(const char *address, int port, int timeout)
{
    struct sockaddr_in peer;
    int error = 0;
    socklen_t length = sizeof error;
    CommunicationEnd();
    timeout_ms = timeout * 1000;
    memset(&peer, 0, sizeof peer);
    peer.sin_family = AF_INET;
    peer.sin_port = htons((unsigned short)port);
    if (address == NULL || inet_pton(AF_INET, address, &peer.sin_addr) != 1) return ERR_NO_CONNECTION;
    if ((device = socket(AF_INET, SOCK_STREAM, 0)) < 0) return ERR_NO_CONNECTION;
    fcntl(device, F_SETFL, O_NONBLOCK);
    if (connect(device, (struct sockaddr *)&peer, sizeof peer) != 0 && errno != EINPROGRESS) error = errno;
    else
    {
        struct pollfd wait = { device, POLLOUT, 0 };
        if (poll(&wait, 1, timeout_ms) != 1) error = ETIMEDOUT;
        else getsockopt(device, SOL_SOCKET, SO_ERROR, &error, &length);
    }
    if (error != 0)
    {
        CommunicationEnd();
        return error == ETIMEDOUT ? ERR_TIMEOUT : error == ECONNREFUSED ? ERR_REFUSED : ERR_NO_CONNECTION;
    }
    fcntl(device, F_SETFL, 0);
    is_socket = 1;
    return 0;
}

/* Opens the serial device COM<port> (relative to the working folder, as Mono's SerialPort names
   it), raw 8N1 at speed; replies are awaited for timeout seconds. */
int CommunicationInit(int port, int speed, int timeout)
{
    static const int speeds[][2] = { { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 },
        { 19200, B19200 }, { 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 } };
    char name[32];
    struct termios mode;
    size_t i;
    CommunicationEnd();
    timeout_ms = timeout * 1000;
    for (i = 0; i < sizeof speeds / sizeof speeds[0] && speeds[i][0] != speed; i++) { }
    snprintf(name, sizeof name, "COM%d", port);
    if (i == sizeof speeds / sizeof speeds[0] || (device = open(name, O_RDWR | O_NOCTTY | O_NONBLOCK)) < 0) return ERR_NO_CONNECTION;
    if (tcgetattr(device, &mode) != 0)
    {
        CommunicationEnd();
        return ERR_NO_CONNECTION;
    }
    cfmakeraw(&mode);
    mode.c_cflag &= ~(CSTOPB | PARENB | CRTSCTS);
    mode.c_cflag |= CS8 | CLOCAL | CREAD;
    cfsetispeed(&mode, speeds[i][1]);
    cfsetospeed(&mode, speeds[i][1]);
    tcsetattr(device, TCSANOW, &mode);
    tcflush(device, TCIOFLUSH);
    fcntl(device, F_SETFL, 0);
    return 0;
}

/* Sends one line and reads the reply line; the text after "0 " goes into text when given. */
static int request(const char *line, char *text)
{
    char buffer[1024];
    size_t n;
    int code;
    char *rest;
    if (device < 0) return ERR_NO_CONNECTION;
    n = (size_t)snprintf(buffer, sizeof buffer, "%s\n", line);
    if ((is_socket ? send(device, buffer, n, MSG_NOSIGNAL) : write(device, buffer, n)) != (ssize_t)n) return ERR_NO_CONNECTION;
    for (n = 0; n < 255; )
    {
        struct pollfd wait = { device, POLLIN, 0 };
        if (poll(&wait, 1, timeout_ms) != 1 || read(device, buffer + n, 1) != 1) return ERR_NO_ANSWER;
        if (buffer[n] == '\n') break;
        if (buffer[n] != '\r') n++;
    }
    buffer[n] = 0;
    code = (int)strtol(buffer, &rest, 10);
    if (rest == buffer) return ERR_NO_ANSWER;
    if (code != 0) return code;
    if (text != NULL) strcpy(text, *rest == ' ' ? rest + 1 : rest);
    return 0;
}

int pDeviceName(char *name)
{
    return request("NAME", name);
}

int NonFiscalPrintoutBeginPaperPrint(int number)
{
    char line[32];
    snprintf(line, sizeof line, "BEGIN %d", number);
    return request(line, NULL);
}

int pNonFiscalPrintoutLine(int number, const char *text, int lineFeed)
{
    char line[1000];
    snprintf(line, sizeof line, "LINE %d %d %s", number, lineFeed, text);
    return request(line, NULL);
}

int NonFiscalPrintoutEnd(void)
{
    return request("END", NULL);
}

int pErrMessage(int number, char *message)
{
    switch (number)
    {
        case ERR_NO_CONNECTION: strcpy(message, "Brak połączenia z drukarką."); break;
        case ERR_REFUSED: strcpy(message, "Drukarka odrzuciła połączenie."); break;
        case ERR_TIMEOUT: strcpy(message, "Przekroczono czas nawiązywania połączenia z drukarką."); break;
        case ERR_NO_ANSWER: strcpy(message, "Brak odpowiedzi drukarki."); break;
        default: sprintf(message, "Błąd drukarki nr %d.", number); break;
    }
    return 0;
}
