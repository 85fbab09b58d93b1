/*
 * Stand-in for shell32.dll's CommandLineToArgvW on machines without Windows, for the console
 * program's "@file" arguments (src/Backup.Console/Program.cs). Mono maps the import to this library
 * through the dllmap in Backup.exe.config.
 *
 * It splits a UTF-16 command line with the Windows rules:
 *  - spaces and tabs (and here also CR and LF, so a file's line ends separate too) separate
 *    arguments outside double quotes;
 *  - a double quote starts or ends a quoted part, which may hold whitespace, and inside quotes
 *    "" gives one literal quote;
 *  - backslashes are literal unless a quote follows them: 2n backslashes and a quote give n
 *    backslashes and the quote starts or ends quoting, 2n+1 give n backslashes and a literal
 *    quote;
 *  - the first argument is the program name, as on Windows: it ends at the first whitespace or,
 *    when it starts with a quote, at the next quote, with backslashes always literal.
 * Unlike Windows, whitespace before the first argument is skipped (Windows gives an empty first
 * argument), and an empty command line gives no arguments instead of the program's path.
 *
 * The result is one malloc'd block holding the argument pointers followed by the strings, so
 * one free (Marshal.FreeHGlobal under Mono) releases it all. wchar_t is 32 bits on Linux, so
 * the 16-bit code units are uint16_t.
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>

static int is_space(uint16_t c)
{
	return c == ' ' || c == '\t' || c == '\r' || c == '\n';
}

/*
 * Splits line. With argv NULL it only counts the arguments and the code units they need,
 * terminators included; otherwise it also stores them in argv and chars.
 */
static void split(const uint16_t *line, uint16_t **argv, uint16_t *chars, int *argc, size_t *nchars)
{
	const uint16_t *s = line;
	int n = 0;
	size_t used = 0;

#define PUT(c) do { if (argv) chars[used] = (c); used++; } while (0)

	while (is_space(*s))
		s++;

	/* The program name. */
	if (*s)
	{
		if (argv)
			argv[n] = chars + used;
		n++;
		if (*s == '"')
		{
			for (s++; *s && *s != '"'; s++)
				PUT(*s);
			if (*s == '"')
				s++;
		}
		else
		{
			for (; *s && !is_space(*s); s++)
				PUT(*s);
		}
		PUT(0);
	}

	/* The other arguments. */
	for (;;)
	{
		int quoted = 0;

		while (is_space(*s))
			s++;
		if (!*s)
			break;

		if (argv)
			argv[n] = chars + used;
		n++;

		while (*s && (quoted || !is_space(*s)))
		{
			if (*s == '\\')
			{
				size_t backslashes = 0;
				while (*s == '\\')
				{
					backslashes++;
					s++;
				}
				if (*s == '"')
				{
					for (size_t i = 0; i < backslashes / 2; i++)
						PUT('\\');
					if (backslashes % 2)
					{
						PUT('"');
						s++;
					}
					/* An even count leaves the quote to the next turn, which toggles quoting. */
				}
				else
				{
					for (size_t i = 0; i < backslashes; i++)
						PUT('\\');
				}
			}
			else if (*s == '"')
			{
				s++;
				if (quoted && *s == '"')
				{
					PUT('"');
					s++;
				}
				else
				{
					quoted = !quoted;
				}
			}
			else
			{
				PUT(*s);
				s++;
			}
		}
		PUT(0);
	}

#undef PUT

	*argc = n;
	*nchars = used;
}

uint16_t **CommandLineToArgvW(const uint16_t *lpCmdLine, int *pNumArgs)
{
	int argc;
	size_t nchars;
	uint16_t **argv;

	if (!lpCmdLine || !pNumArgs)
	{
		errno = EINVAL;
		return NULL;
	}

	split(lpCmdLine, NULL, NULL, &argc, &nchars);

	/* The pointers, with a NULL after the last as on Windows, then the strings. */
	argv = malloc((argc + 1) * sizeof(uint16_t *) + nchars * sizeof(uint16_t));
	if (!argv)
		return NULL;

	split(lpCmdLine, argv, (uint16_t *)(argv + argc + 1), &argc, &nchars);
	argv[argc] = NULL;
	*pNumArgs = argc;
	return argv;
}
