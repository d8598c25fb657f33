/* Stand-in for SslUtil.exe, the outside Windows program that the tool runs and waits for. It only
   says that it ran, and exits 0. */
#include <stdio.h>

int main(void)
{
    printf("SslUtil stand-in: ran\n");
    return 0;
}
