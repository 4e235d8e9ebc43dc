using System;
using System.Windows.Forms;

namespace GarteFen {
    public partial class MainWindow {
        /// <summary>The dialog that shows a JobLineForm.</summary>
        sealed class JobDialogHost { public EditDialog dialog; }
        /// <summary>What the job line dialog edits: the customer, the line being edited (null for a
        /// new one), the invoice a payment belongs to, and whether it is or may become a payment.</summary>
        sealed class JobDialogState {
            public MainWindow owner;
            public JobCustomer customer;
            public JobLine original;
            public JobInvoice invoice;
            public bool payment, choosePayment;
        }
    }
}
