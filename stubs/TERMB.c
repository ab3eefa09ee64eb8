/*
 * Stand-in for TERMB.dll, the TERMB card reader library, and for the reader behind it. It exports
 * the functions that win32Bridge.cs declares.
 *
 * The attached reader is the folder named by TERMB_STUB_DIR. A card lies on the reader while the
 * folder holds files: the files that the vendor library writes for a card. Reading the card moves
 * them into the current directory. The reader's SAM ID is the value of TERMB_STUB_SAMID.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* Moves a file into the current directory by copying it there and removing the original. */
static void move_here(const char *path, const char *name)
{
    char buffer[8192];
    size_t n;
    FILE *in = fopen(path, "rb"), *out = in ? fopen(name, "wb") : NULL;
    while (out && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, out);
    if (out)
        fclose(out);
    if (in)
        fclose(in);
    remove(path);
}

/* Counts the files on the reader, moving them here when move is set; -1 when there is no reader. */
static int card_files(int move)
{
    const char *dir = getenv("TERMB_STUB_DIR");
    DIR *folder = dir ? opendir(dir) : NULL;
    struct dirent *entry;
    struct stat info;
    char path[4096];
    int count = 0;
    if (!folder)
        return -1;
    while ((entry = readdir(folder)) != NULL) {
        snprintf(path, sizeof path, "%s/%s", dir, entry->d_name);
        if (stat(path, &info) != 0 || !S_ISREG(info.st_mode))
            continue;
        if (move)
            move_here(path, entry->d_name);
        count++;
    }
    closedir(folder);
    return count;
}

int InitComm(int port)
{
    struct stat info;
    const char *dir = getenv("TERMB_STUB_DIR");
    return dir && stat(dir, &info) == 0 && S_ISDIR(info.st_mode) ? 1 : -1;
}

int CloseComm(void)
{
    return 1;
}

int Authenticate(void)
{
    int count = card_files(0);
    return count < 0 ? count : count > 0;
}

int Read_Content(int active)
{
    return card_files(1) > 0;
}

char *GetSAMID(void)
{
    const char *id = getenv("TERMB_STUB_SAMID");
    return strdup(id ? id : "");
}
