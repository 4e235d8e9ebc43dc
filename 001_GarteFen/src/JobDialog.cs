using System;
using System.Windows.Forms;

namespace GarteFen {
    public partial class MainWindow {
        sealed class JobDialogHost { }
        sealed class JobDialogState { }
    }
}
