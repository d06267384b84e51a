/* Stand-in for the programs the tray launcher (007_PelmeVex) starts that are not part of this product:
   the BKU software's acSecurityLayer, Einstellungen, Zugriffsschutz, CertStore, Updater, AboutSecurityLayer
   and the repair tool ASignFixit. install.sh builds it under each of those names (<name>.exe), so that the
   process carries that name, as the launcher looks for acSecurityLayer by process name.
   It says on stderr that it started and stays until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    fprintf(stderr, "%s: started\n", argv[0]);
    for (;;)
        pause();
}
