/* Plain stand-in for the DeviceInfo library on Linux, which finds the receiver's COM port.
   Built as libDeviceInfo.so. A serial device named COMn (n from 1 to 255) in the working folder,
   such as a link to a pseudo-terminal, is the port SerialPortThread opens as "COM" + n. */
#include <stdio.h>
#include <sys/stat.h>

static int found_port = 0;

/* n of the first COMn found; 0 while none has been found; -1 once the one found before is gone. */
int GetNewVideoSerialPort(void)
{
    char name[16];
    struct stat st;
    for (int n = 1; n <= 255; n++) {
        snprintf(name, sizeof(name), "COM%d", n);
        if (stat(name, &st) == 0 && S_ISCHR(st.st_mode)) {
            found_port = n;
            return n;
        }
    }
    return found_port == 0 ? 0 : -1;
}
