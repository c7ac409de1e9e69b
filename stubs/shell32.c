/* Stand-in for the Windows shell's shell32.dll: the two functions that the programs call do
   nothing and report success. Built with gcc into libshell32.so. */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { return 0; }
void SHChangeNotify(unsigned ev, unsigned flags, void *one, void *two) { }
