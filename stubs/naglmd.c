/* Stand-in for the licence server program naglmd.exe, which can't be had here.
 * It takes what the service hands it: -file CONFIG -log LOG /SERVICE,
 * appends one line to LOG naming CONFIG, grants no licence to anybody
 * and runs until it is killed. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static void slashes(char *path)
{
	for (; *path; path++)
		if (*path == '\\')
			*path = '/';
}

int main(int argc, char **argv)
{
	char *config = NULL, *log = NULL;
	FILE *out;
	int i;

	for (i = 1; i + 1 < argc; i++) {
		if (strcmp(argv[i], "-file") == 0)
			config = argv[++i];
		else if (strcmp(argv[i], "-log") == 0)
			log = argv[++i];
	}
	if (log) {
		slashes(log);
		out = fopen(log, "a");
		if (out) {
			if (config)
				slashes(config);
			fprintf(out, "naglmd stand-in: config %s; no licences granted\n", config ? config : "(none)");
			fclose(out);
		}
	}
	for (;;)
		pause();
}
