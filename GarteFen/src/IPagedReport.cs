/*
 * Defines paged report rendering: page count, per-page bitmaps, PDF export.
 */
using System.Drawing;

namespace GarteFen;
interface IPagedReport { int PageCount{get;} Bitmap Render(int page); void SavePdf(string path); }
