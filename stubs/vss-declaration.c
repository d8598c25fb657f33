/* Stand-in for vss-declaration.exe, the outside Windows program that the tool closes and starts
   again. The real one sits in the tray; this one only stays running until it is killed. It is a
   native program so that Mono's Process.GetProcessesByName finds it by its file name. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
