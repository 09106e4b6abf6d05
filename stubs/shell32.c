/* Stand-in for Windows' shell32.dll, built as libshell32.so beside WindowHost.exe on other systems.
   Linux has no taskbar app id: the call does nothing and returns S_OK. */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { (void)id; return 0; }
