/*
 * Stand-in for Windows' Kernel32.dll, which Linux does not have. It holds only the six calls
 * that PipeClient declares, and carries a named pipe over the Unix-domain socket that .NET's
 * NamedPipeServerStream listens on under Linux: $TMPDIR (else /tmp), then CoreFxPipe_<name>.
 * Built as Kernel32.dll.so beside each program that loads the library (stubs/kernel32.targets).
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

/*
 * The socket path of a pipe: the text after the last backslash of its name is the pipe's name.
 * A path too long for a socket address gives 0, with errno set.
 */
static int socket_path(const char *filename, char *path, size_t size)
{
    const char *name = strrchr(filename, '\\');
    const char *dir = getenv("TMPDIR");

    name = name != NULL ? name + 1 : filename;
    if (dir == NULL || *dir == '\0')
        dir = "/tmp";

    if (snprintf(path, size, "%s%sCoreFxPipe_%s", dir,
                 dir[strlen(dir) - 1] == '/' ? "" : "/", name) < (int)size)
        return 1;

    errno = ENAMETOOLONG;
    return 0;
}

void *CreateFile(const char *filename, unsigned int desiredAccess, unsigned int shareModes,
                 void *attributes, unsigned int creationDisposition, unsigned int flags,
                 void *templateFile)
{
    struct sockaddr_un address;
    int fd;

    memset(&address, 0, sizeof(address));
    address.sun_family = AF_UNIX;
    if (!socket_path(filename, address.sun_path, sizeof(address.sun_path)))
        return (void *)-1;

    fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0)
        return (void *)-1;

    if (connect(fd, (struct sockaddr *)&address, sizeof(address)) != 0)
    {
        int error = errno;

        close(fd);
        errno = error;
        return (void *)-1;
    }

    return (void *)(intptr_t)fd;
}

int ReadFile(void *hFile, void *buffer, unsigned int toRead, unsigned int *read, void *overlapped)
{
    ssize_t n = recv((int)(intptr_t)hFile, buffer, toRead, 0);

    *read = n > 0 ? (unsigned int)n : 0;

    /* The other end has closed: Windows reports a broken pipe. */
    if (n == 0)
        errno = EPIPE;

    return n > 0;
}

int WriteFile(void *hFile, const void *buffer, unsigned int toWrite, unsigned int *written,
              void *overlapped)
{
    ssize_t n = send((int)(intptr_t)hFile, buffer, toWrite, MSG_NOSIGNAL);

    *written = n > 0 ? (unsigned int)n : 0;
    return n > 0;
}

int CloseHandle(void *hFile)
{
    return close((int)(intptr_t)hFile) == 0;
}

/* A stream socket has no message mode, and PipeClient.ReadBytes loops over short reads. */
int SetNamedPipeHandleState(void *hNamedPipe, unsigned int *mode, void *maxCollectionCount,
                            void *collectDataTimeout)
{
    return 1;
}

/* Waits until the pipe's socket exists, or the timeout in milliseconds passes. */
int WaitNamedPipe(const char *name, unsigned int timeout)
{
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
    struct timespec pause = { 0, 50 * 1000 * 1000 };
    struct stat info;
    unsigned int waited;

    if (!socket_path(name, path, sizeof(path)))
        return 0;

    for (waited = 0; stat(path, &info) != 0 || !S_ISSOCK(info.st_mode); waited += 50)
    {
        if (waited >= timeout)
        {
            errno = ETIMEDOUT;
            return 0;
        }
        nanosleep(&pause, NULL);
    }

    return 1;
}
