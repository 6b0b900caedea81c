/* Stand-in for Windows' winspool.drv under Mono (built as libwinspool.drv.so by
 * stubs/start-printer.sh): the spooler calls that PrintService makes. Each document is gathered
 * in a temporary file and handed to CUPS with "lp -o raw -d <printer>". */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

typedef struct { char *name; char *output_file; char *datatype; } DOC_INFO_1;
typedef struct { char *printer; char title[256]; char path[32]; FILE *file; } PRINTER;

/* Runs a program with its output silenced; returns its exit code, -1 when it could not run. */
static int run(char *const argv[])
{
    int status;
    pid_t pid = fork();
    if (pid == 0) {
        if (!freopen("/dev/null", "w", stdout) || !freopen("/dev/null", "w", stderr)) _exit(127);
        execvp(argv[0], argv);
        _exit(127);
    }
    if (pid < 0 || waitpid(pid, &status, 0) < 0) return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

int OpenPrinter(const char *name, void **handle, void *defaults)
{
    char *argv[] = { "lpstat", "-p", (char *)name, NULL };
    PRINTER *p;
    (void)defaults;
    if (name == NULL || run(argv) != 0) return 0;
    p = calloc(1, sizeof *p);
    p->printer = strdup(name);
    *handle = p;
    return 1;
}

int StartDocPrinter(void *handle, int level, DOC_INFO_1 *info)
{
    PRINTER *p = handle;
    int fd;
    (void)level;
    snprintf(p->title, sizeof p->title, "%s", info && info->name ? info->name : "BridaVia");
    strcpy(p->path, "/tmp/winspool-XXXXXX");
    if ((fd = mkstemp(p->path)) < 0) return 0;
    p->file = fdopen(fd, "wb");
    return 1;
}

int WritePrinter(void *handle, const void *data, int count, int *written)
{
    PRINTER *p = handle;
    *written = p->file ? (int)fwrite(data, 1, (size_t)count, p->file) : 0;
    return *written == count;
}

int EndDocPrinter(void *handle)
{
    PRINTER *p = handle;
    char *argv[] = { "lp", "-o", "raw", "-d", p->printer, "-t", p->title, p->path, NULL };
    int ok;
    if (p->file == NULL) return 0;
    fclose(p->file);
    p->file = NULL;
    ok = run(argv) == 0;
    unlink(p->path);
    return ok;
}

int ClosePrinter(void *handle)
{
    PRINTER *p = handle;
    if (p->file) { fclose(p->file); unlink(p->path); }
    free(p->printer);
    free(p);
    return 1;
}
