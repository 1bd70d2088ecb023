/* Stand-in for Windows' user32 (FindWindow and PostMessage) and the VPN Manager's window, which
 * this machine does not have. A window is a file named by its title in the folder that
 * USER32_WINDOWS names: FindWindow gives a non-zero handle for such a file and 0 when there is
 * none; PostMessage appends "msg wParam lParam" as one line to that window's file.
 * Built beside CertAgent.exe: gcc -shared -fPIC -o libuser32.dll.so user32.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_WINDOWS 64

static char window_paths[MAX_WINDOWS][4096];
static int window_count;

int FindWindow(const char *class_name, const char *window_name)
{
    const char *folder = getenv("USER32_WINDOWS");
    char path[sizeof window_paths[0]];
    int i;
    if (folder == NULL || window_name == NULL)
        return 0;
    snprintf(path, sizeof path, "%s/%s", folder, window_name);
    if (access(path, F_OK) != 0)
        return 0;
    for (i = 0; i < window_count; i++)
        if (strcmp(window_paths[i], path) == 0)
            return i + 1;
    if (window_count == MAX_WINDOWS)
        return 0;
    strcpy(window_paths[window_count], path);
    return ++window_count;
}

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    long handle = (long)hwnd;
    FILE *window;
    if (handle < 1 || handle > window_count || (window = fopen(window_paths[handle - 1], "a")) == NULL)
        return 0;
    fprintf(window, "%d %ld %ld\n", msg, (long)wparam, (long)lparam);
    fclose(window);
    return 1;
}
