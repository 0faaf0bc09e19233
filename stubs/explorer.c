/*
 * Stand-in for explorer.exe, the Windows shell, which Linux lacks: built as explorer.exe (Mono names
 * its process "explorer"), it only waits until it is ended, so that 重启资源管理器 has a shell to end
 * and start again. Not used on Windows.
 */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
