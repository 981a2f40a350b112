/* Stand-in for Windows' dwmapi.dll (the title-bar tint): there is no DWM here, so it changes
   nothing and answers E_NOTIMPL, which RenmeLin already ignores. */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return (int)0x80004001;
}
