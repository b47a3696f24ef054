/* Stand-in for kernel32's GetModuleHandle, which MainForm calls only for its keyboard-hook
 * fallback: a plain non-null handle. */
static int module;
void *GetModuleHandle(const void *name) { (void)name; return &module; }
void *GetModuleHandleW(const void *name) { (void)name; return &module; }
void *GetModuleHandleA(const void *name) { (void)name; return &module; }
