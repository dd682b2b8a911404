/* Stand-in for SRSWrapper.dll, the device's wrapper over its display, and for the display
   behind it. The display's orientation (a DISPLAY_MODE number, 0 when never set) is kept in
   DISPLAY_FILE, so that it outlives a run as the device's display does. */
#include <stdio.h>

#define DISPLAY_FILE "/var/tmp/SRSWrapper.display"

/* IsDisplayTest non-zero sets the orientation to DisplayMode; zero only reads the one in force. */
int MakeRotation(int IsDisplayTest, int DisplayMode)
{
	FILE *f;
	int mode = 0;

	if(IsDisplayTest){
		f = fopen(DISPLAY_FILE, "w");
		if(f){
			fprintf(f, "%d\n", DisplayMode);
			fclose(f);
		}
		return DisplayMode;
	}
	f = fopen(DISPLAY_FILE, "r");
	if(f){
		if(fscanf(f, "%d", &mode) != 1)
			mode = 0;
		fclose(f);
	}
	return mode;
}
