/* Stand-in for Windows' USER32.DLL, built with gcc where the OS is not Windows: only SetFocus, which Project
   Inspector calls to hand the keyboard focus back to Vegas's window. There is no Windows window manager here to
   take it, so it does nothing and returns no previously focused window. */
void *SetFocus(void *hWnd)
{
	return 0;
}
