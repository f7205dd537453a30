/* Stand-in for a transceiver on a serial port: a pseudo-terminal whose slave is linked at
 * PATH, answering until it is killed, and only while the line runs at BAUD.
 *   radio PATH icom ADDR BAUD FREQ   CI-V: echoes every byte, answers read-frequency (03)
 *                                    sent to ADDR (hex) or 00
 *   radio PATH cat ID BAUD FREQ      CAT: answers "FA;" and "ID;"
 * FREQ is in Hz. */
#define _GNU_SOURCE
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <termios.h>
#include <unistd.h>

static const char *link_path;

static void quit(int sig)
{
    unlink(link_path);
    _exit(0);
}

static speed_t speed_of(int baud)
{
    static const int bauds[] = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
    static const speed_t codes[] = { B1200, B2400, B4800, B9600, B19200, B38400, B57600, B115200 };
    for (int i = 0; i < 8; i++)
        if (bauds[i] == baud) return codes[i];
    return B0;
}

int main(int argc, char **argv)
{
    if (argc != 6 || (strcmp(argv[2], "icom") && strcmp(argv[2], "cat"))) {
        fprintf(stderr, "usage: radio PATH icom ADDR BAUD FREQ | radio PATH cat ID BAUD FREQ\n");
        return 2;
    }
    int icom = strcmp(argv[2], "icom") == 0;
    int addr = (int)strtol(argv[3], NULL, 16);
    speed_t want = speed_of(atoi(argv[4]));
    long long freq = atoll(argv[5]);

    int m = posix_openpt(O_RDWR | O_NOCTTY);
    if (m < 0 || grantpt(m) || unlockpt(m)) { perror("pty"); return 1; }
    /* Holding the slave open keeps reads on the master from failing between the program's opens. */
    int s = open(ptsname(m), O_RDWR | O_NOCTTY);
    struct termios t;
    tcgetattr(s, &t);
    cfmakeraw(&t);
    tcsetattr(s, TCSANOW, &t);
    link_path = argv[1];
    unlink(link_path);
    if (symlink(ptsname(m), link_path)) { perror(link_path); return 1; }
    signal(SIGTERM, quit);
    signal(SIGINT, quit);
    printf("%s -> %s\n", link_path, ptsname(m));
    fflush(stdout);

    unsigned char buf[256], frame[64];
    char text[64];
    int flen = 0, tlen = 0;
    for (;;) {
        ssize_t n = read(m, buf, sizeof buf);
        if (n <= 0) { usleep(10000); continue; }
        /* The master reads the slave's settings: this is the speed the program set. */
        tcgetattr(m, &t);
        int match = cfgetospeed(&t) == want;
        for (ssize_t i = 0; i < n; i++) {
            unsigned char c = buf[i];
            if (icom) {
                write(m, &c, 1);
                if (c == 0xFE && flen < 2) { frame[flen++] = c; continue; }
                if (flen < 2) { flen = 0; continue; }
                if (flen < (int)sizeof frame) frame[flen++] = c;
                if (c != 0xFD) continue;
                /* frame: FE FE to from cmd ... FD */
                if (match && flen == 6 && (frame[2] == addr || frame[2] == 0) && frame[4] == 0x03) {
                    unsigned char ans[11] = { 0xFE, 0xFE, 0xE0, (unsigned char)addr, 0x03 };
                    long long f = freq;
                    for (int k = 0; k < 5; k++, f /= 100)
                        ans[5 + k] = (unsigned char)((f % 10) | ((f / 10 % 10) << 4));
                    ans[10] = 0xFD;
                    write(m, ans, sizeof ans);
                }
                flen = 0;
            } else {
                if (c < 32 || c >= 127) continue;
                if (tlen < (int)sizeof text - 1) text[tlen++] = (char)c;
                if (c != ';') continue;
                text[tlen] = 0;
                char ans[64] = "";
                if (match && tlen >= 3 && strcmp(text + tlen - 3, "FA;") == 0)
                    snprintf(ans, sizeof ans, "FA%lld;", freq);
                else if (match && tlen >= 3 && strcmp(text + tlen - 3, "ID;") == 0)
                    snprintf(ans, sizeof ans, "ID%s;", argv[3]);
                write(m, ans, strlen(ans));
                tlen = 0;
            }
        }
    }
}
