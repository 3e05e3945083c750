/* Stand-in for Internet Explorer's process: it does nothing but live until it is ended. */
#include <unistd.h>

int main(void)
{
	for (;;)
		pause();
}
