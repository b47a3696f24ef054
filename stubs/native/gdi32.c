/* Stand-in for the Windows gdi32 functions that MainForm imports: memory DCs that remember the
 * selected bitmap for user32.c's UpdateLayeredWindow, and DeleteObject freeing the GDI+ bitmap that
 * Mono's Bitmap.GetHbitmap hands out. */
extern void *standin_new_dc(void);
extern void standin_free_dc(void *dc);
extern void *standin_select(void *dc, void *object);
extern int GdipDisposeImage(void *image);

void *CreateCompatibleDC(void *dc) { (void)dc; return standin_new_dc(); }
int DeleteDC(void *dc) { standin_free_dc(dc); return 1; }
void *SelectObject(void *dc, void *object) { return standin_select(dc, object); }
int DeleteObject(void *object) { return object && GdipDisposeImage(object) == 0; }
