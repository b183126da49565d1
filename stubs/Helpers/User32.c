/*
 * Stand-in for the Windows user32 function that the library's helpers call and Mono lacks:
 * FindWindowA looks for a top-level window by its Windows window class and title. There is no
 * Windows window manager here and no program registers a Windows window class, so no such window
 * is ever open: it answers NULL, as FindWindow does when it finds none.
 */
#include <stddef.h>

void *FindWindowA(const char *className, const char *windowName)
{
	(void)className;
	(void)windowName;
	return NULL;
}
