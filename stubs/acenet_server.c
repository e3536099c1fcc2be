/* Stand-in for the game's dedicated server, acenet_server_release.exe; the server itself is not
   rebuilt. Started in the game folder, it takes `code` from section ras_net of ras_net.ini there,
   or makes a random code of 6 capital letters and digits where that is empty or missing, writes
   the code to ras_net_code.txt as the real server does once its relay answers, and then runs
   until it is killed. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

/* Copies s less the white space around it into out. */
static void trim(const char *s, char *out)
{
    while (isspace((unsigned char)*s)) s++;
    size_t n = strlen(s);
    while (n > 0 && isspace((unsigned char)s[n - 1])) n--;
    memcpy(out, s, n); out[n] = 0;
}

int main(void)
{
    char code[64] = "", line[512], t[512];
    int insec = 0;
    FILE *f = fopen("ras_net.ini", "r");
    while (f && fgets(line, sizeof line, f)) {
        trim(line, t);
        if (t[0] == '[') { char *r = strchr(t, ']'); if (r) *r = 0; insec = strcasecmp(t + 1, "ras_net") == 0; continue; }
        char *eq = strchr(t, '=');
        if (!insec || !eq) continue;
        *eq = 0; trim(t, line);
        if (strcasecmp(line, "code") == 0) trim(eq + 1, code);
    }
    if (f) fclose(f);
    if (!code[0]) {
        const char *abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        srand(time(NULL) ^ getpid());
        for (int i = 0; i < 6; i++) code[i] = abc[rand() % 36];
        code[6] = 0;
    }
    if (!(f = fopen("ras_net_code.txt", "w"))) return 1;
    fprintf(f, "%s\n", code);
    fclose(f);
    for (;;) pause();
}
