/* Stand-in for the Windows shell (shell32.dll) off Windows: the program sets its taskbar
   identity, which has no meaning here, so the ID is accepted and S_OK (0) is returned. */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { (void)id; return 0; }
