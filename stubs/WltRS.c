/*
 * Stand-in for WltRS.dll, which decodes a card's raw photo into a bitmap. It exports the function
 * that win32BMPUnCoder.cs declares. The TERMB stand-in's raw photo is already a bitmap, so decoding
 * copies it into the bitmap file.
 */
#include <stdio.h>
#include <string.h>

/* Writes beside fileName a file of the same base name with the extension .bmp; 1 on success. */
int GetBmp(const char *fileName, int intf)
{
    char bmp[4096], buffer[8192];
    size_t n;
    FILE *in = fopen(fileName, "rb"), *out;
    if (!in)
        return -1;
    snprintf(bmp, sizeof bmp - 4, "%s", fileName);
    char *dot = strrchr(bmp, '.'), *slash = strrchr(bmp, '/');
    if (dot && (!slash || dot > slash))
        *dot = 0;
    strcat(bmp, ".bmp");
    out = fopen(bmp, "wb");
    if (!out) {
        fclose(in);
        return -2;
    }
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, out);
    fclose(out);
    fclose(in);
    return 1;
}
