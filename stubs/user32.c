/* Stand-in for the Windows taskbar: user32's FlashWindowEx, which prints the flash it was asked for. */
#include <stdio.h>
#include <stdint.h>

typedef struct
{
    uint32_t cbSize;
    void *hwnd;
    uint32_t dwFlags;
    uint32_t uCount;
    uint32_t dwTimeout;
} FLASHWINFO;

int FlashWindowEx(FLASHWINFO *info)
{
    printf("FlashWindowEx: flags %u, count %u, timeout %u\n", info->dwFlags, info->uCount, info->dwTimeout);
    fflush(stdout);
    return 1;
}
