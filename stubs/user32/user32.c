/* Stand-in for Windows' user32.dll, which Mono loads as libuser32.so: the one call that
   the report makes. No window of this program is known to be in front, so it answers 0. */
void *GetForegroundWindow(void)
{
    return 0;
}
