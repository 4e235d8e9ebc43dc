// Placeholders for members whose real behaviour belongs to a later issue. Each throws
// NotImplementedException naming that issue; the issue that owns it removes it.
using System;

namespace GarteFen {
    public partial class MainWindow {
    }
}
