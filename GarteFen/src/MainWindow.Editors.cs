/*
 * Holds the window's scheduled e-mail backup and the code behind its edit dialogs: entries,
 * project settings, and smaller helpers for audit, auto backup, period, report and preview
 * options. A dialog method fills an EditDialog with fields and hands the controls to a helper
 * object. It then wires the control events to that object's handlers and sets the object's
 * Validate as the dialog's validator. Validators reject input by throwing an exception with a
 * Czech message and return true otherwise. After OK, the helper's Apply is passed to Change, which
 * hands it the Database to modify.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace GarteFen{
 public partial class MainWindow:Form{
  /// <summary>
  /// The busy check sits outside the try, so an overlapping call returns without touching busy or
  /// Enabled. The backup is made and lastBackup is saved before sending, so a failed delivery still
  /// leaves that record. The invalid-address check (MailAddress throws) or a missing password
  /// instead lands in RecordAutoFailure. Deliver runs off the UI thread with the form disabled. The
  /// database is cloned again afterwards because store.Db was replaced by the first Save. The next
  /// send is due emailHours later in UTC round-trip format; with emailHours 24 it falls a day after
  /// delivery.
  /// </summary>
  async void SendScheduledEmailBackup(){if(busy)return;try{try{var mail=store.Db.mail;new MailAddress(mail.master);new MailAddress(mail.from);string password=string.IsNullOrEmpty(sessionPassword)?ReadCredential():sessionPassword;if(string.IsNullOrEmpty(password))throw new Exception("Chybí uložené SMTP heslo.");string path=store.Backup(AutoPassword(),"Automaticka-email");var next=Logic.Clone(store.Db);next.mail.lastBackup=DateTime.Now.ToString("g");store.Save(next);busy=true;Enabled=false;if(status!=null)status.Text="Odesílám plánovanou e-mailovou zálohu…";await Task.Run(()=>Deliver(path,mail,password));next=Logic.Clone(store.Db);next.mail.lastSent=DateTime.Now.ToString("g");next.auto.lastError="";next.auto.nextEmailUtc=DateTime.UtcNow.AddHours(next.auto.emailHours).ToString("o");store.Save(next);}catch(Exception ex){RecordAutoFailure(ex.Message);}}finally{busy=false;Enabled=true;RefreshAll();if(status!=null&&!string.IsNullOrEmpty(store.Db.auto.lastError))status.Text=store.Db.auto.lastError;}}
  /// <summary>
  /// "Přidat/Upravit položku". A new entry from a payment card (customName) is a custom payment
  /// with the card's name and preset amount. The dialog state, preview, checks and the save live
  /// in EntryEditor; delete and save both go through Change, so undo and history cover them.
  /// </summary>
  void EditEntry(string entryId,string customName=null,long defaultAmount=0){
   // A payment-card add is silently ignored when the project offers no custom kind.
   if(entryId==null&&customName!=null&&!Logic.AvailableEntryKinds(P).Contains("custom"))return;
   if(P.locked){MessageBox.Show(this,"Projekt je zamknutý. Nejprve jej odemkněte.");return;}
   // A new entry takes the project's share. Kind is "custom" for a card or a payments project, "a"
   // in personal mode and "b" otherwise. In payments mode the payment name comes from the first
   // custom panel's text, or the project name if there is none. An existing entry must be present,
   // since First throws on an unknown id.
   Entry original=entryId==null?new Entry{share=P.share,amount=customName==null?0:defaultAmount,kind=customName!=null||P.mode=="payments"?"custom":P.mode=="personal"?"a":"b",paymentName=customName??(P.mode=="payments"?(P.panels.FirstOrDefault(x=>x.kind=="custom")==null?P.name:P.panels.First(x=>x.kind=="custom").text):""),description=customName??""}:P.items.First(x=>x.id==entryId);
   string[] kinds=Logic.AvailableEntryKinds(P);
   if(entryId==null&&customName!=null)kinds=new[]{"custom"};
   // Only adding needs a kind list. Editing appends the entry's own kind below.
   if(entryId==null&&kinds.Length==0)throw new Exception("Nejdřív zapni některou funkci projektu.");
   // An edited entry keeps its own kind selectable even if the project no longer offers it.
   if(entryId!=null&&!kinds.Contains(original.kind))kinds=kinds.Concat(new[]{original.kind}).ToArray();
   using(var f=new EditDialog(entryId==null?"Přidat položku":"Upravit položku",600)){
    var ed=new EntryEditor{owner=this,dialog=f,attached=new List<AttachmentData>(original.attachments),original=original,entryId=entryId,kinds=kinds};
    // Height is 850 or the working area minus 60, whichever is smaller.
    f.Height=Math.Min(850,Screen.PrimaryScreen.WorkingArea.Height-60);
    ed.date=f.DateField("Datum",original.date);
    // Math.Max turns a kind missing from the list (IndexOf = -1) into the first choice. This can
    // happen for new entries whose default kind the project does not offer.
    ed.kind=f.Choice("Druh položky",kinds.Select(KindName).ToArray(),Math.Max(0,Array.IndexOf(kinds,original.kind)));
    if(entryId==null&&customName!=null)ed.kind.Enabled=false;
    ed.paymentName=f.TextField("Označení vlastní platby",original.paymentName);
    // A zero amount shows an empty field rather than "0".
    ed.money=f.TextField("Částka v "+Logic.CurrencyUnit(P.currency),original.amount==0?"":Logic.DecimalText(original.amount));
    ed.preview=f.Info("Vyplňte částku. Před uložením zde uvidíte dopad.");f.SetFieldHeight(ed.preview,44);ed.preview.ForeColor=Blue;
    ed.description=f.TextField("Název / platba",original.description);f.EmphasizeField(ed.description);
    ed.share=f.TextField("Podíl na společném výdaji · "+P.debtor+" (%)",Logic.DecimalText(original.share??P.share));
    ed.personal=f.Check("Osobní výdaj plátce – nezapočítat do vyrovnání",original.personal);
    ed.category=new CategorySelector(this,P.categories,original.category);f.AddExtra("Kategorie (nepovinné)",ed.category,42);
    ed.note=f.TextField("Poznámka",original.note,true);
    ed.files=new ListBox{BorderStyle=BorderStyle.None,Font=new Font("Segoe UI",9)};ed.filesFrame=new FieldFrame(ed.files);
    f.AddExtra("Účtenky, faktury a další přílohy (max. 5 MB / soubor)",ed.filesFrame,85);
    ed.buttons=new FlowLayoutPanel{WrapContents=true};
    ed.buttons.Controls.Add(B("+ Přiložit soubor",140,ed.AddFiles,false));
    ed.saveFile=B("Uložit přílohu",130,ed.SaveSelectedFile,false);ed.buttons.Controls.Add(ed.saveFile);
    ed.removeFile=B("Odebrat",90,ed.RemoveSelectedFile,false);ed.buttons.Controls.Add(ed.removeFile);
    f.AddExtra("",ed.buttons,62);
    f.CompactLayout();
    // The initial file list and preview are built before the handlers are attached, so these calls
    // do not re-enter through the events.
    ed.ShowFiles();ed.UpdatePreview();
    ed.buttons.SizeChanged+=ed.OnButtonsChanged;ed.note.TextChanged+=ed.OnDetailsChanged;ed.note.SizeChanged+=ed.OnDetailsResized;
    ed.money.TextChanged+=ed.OnFieldChanged;ed.share.TextChanged+=ed.OnFieldChanged;ed.kind.SelectedIndexChanged+=ed.OnFieldChanged;ed.personal.CheckedChanged+=ed.OnFieldChanged;ed.date.ValueChanged+=ed.OnFieldChanged;ed.category.TextChanged+=ed.OnFieldChanged;
    // The note's real width is only known once the dialog is shown. OnDetailsResized ignores
    // resizes until then, so this call does the first real sizing.
    f.Shown+=(s,e)=>ed.ResizeDetails();
    if(entryId!=null)f.DeleteButton("Smazat položku");
    // Validate also builds the draft that Apply inserts, so Apply depends on Validate having run
    // for add and edit.
    f.Validator=ed.Validate;
    if(f.ShowDialog(this)!=DialogResult.OK)return;
    Change(ed.Apply);
   }
  }
  /// <summary>
  /// "Nastavení projektu". Payments-only and personal projects have their own dialogs; the others
  /// edit name, date, participants, shares and opening balances through ProjectSettingsEditor.
  /// </summary>
  void Settings(){
   // Payments-only is checked before personal mode, and each branches to its own dialog. A locked
   // project then returns without any message.
   if(Logic.PaymentsOnly(P)){PaymentSettings();return;}
   if(P.mode=="personal"){PersonalSettings();return;}
   if(P.locked)return;
   using(var f=new EditDialog("Nastavení projektu",540)){
    var ed=new ProjectSettingsEditor{owner=this,dialog=f,opening=new List<TextBox>()};
    ed.name=f.TextField("Název projektu",P.name,false);
    ed.date=ProjectDateField(f,P.mode,P.startDate);
    ed.title=f.TextField("Nadpis přehledu",P.title);ed.creditor=f.TextField("První účastník / věřitel",P.creditor);ed.debtor=f.TextField("Druhý účastník / dlužník",P.debtor);
    // The four opening fields are added in the order loan, paid, a, b. ShowHistory, Validate and
    // Apply rely on these indices 0 to 3.
    foreach(string side in new[]{"loan","paid","a","b"})ed.opening.Add(f.TextField(side=="loan"?"Počáteční půjčka ("+Logic.CurrencyUnit(P.currency)+")":side=="paid"?"Již uhrazené splátky ("+Logic.CurrencyUnit(P.currency)+")":"Dřívější společné výdaje · "+(side=="a"?P.creditor:P.debtor)+" ("+Logic.CurrencyUnit(P.currency)+")",Logic.DecimalText(side=="loan"?P.open.loan:side=="paid"?P.open.paid:side=="a"?P.open.a:P.open.b)));
    ed.budgetOpening=f.TextField("Počáteční zůstatek rozpočtu ("+Logic.CurrencyUnit(P.currency)+")",Logic.DecimalText(P.budgetOpening));
    // Bit 8 of the mechanics turns on the opening budget balance.
    f.SetFieldVisible(ed.budgetOpening,(Logic.Mechanics(P)&Logic.BudgetMechanic)!=0);
    ed.share=f.TextField("Podíl na nových společných výdajích · "+P.debtor+" (%)",Logic.DecimalText(P.share));
    ed.initialShare=f.TextField("Podíl na dřívějších společných výdajích · "+P.debtor+" (%)",Logic.DecimalText(P.openingShare??P.share));
    // With explicit mechanics, shared means the project includes kind "a". Otherwise it means the
    // project is neither a simple loan nor flagged simpleLoan.
    ed.shared=P.mechanics!=null?Logic.Includes(P,"a"):(!Logic.IsSimpleLoan(P)&&!(P.simpleLoan??false));
    f.SetFieldVisible(ed.share,ed.shared);
    if(ed.shared)f.Info("Podíl platí jen pro společné výdaje. U jednotlivého výdaje ho můžeš změnit.");
    ed.confirm=f.Check("Potvrzuji změnu počátečních částek nebo jejich vyrovnání",false);
    ed.history=f.Check("Upravit dřívější částky",false);
    ed.history.CheckedChanged+=ed.OnHistoryChanged;ed.ShowHistory();
    ProjectCategoryButton(f);
    f.DeleteButton("Smazat projekt");
    f.Validator=ed.Validate;
    f.ProjectDesign("Upravit projekt",P.name+" · údaje, počáteční stav a kategorie na jednom místě.");
    if(f.ShowDialog(this)!=DialogResult.OK)return;
    // Deleting bypasses ed.Apply and removes the whole project.
    if(f.Action=="delete"){DeleteSelectedProject();return;}
    Change(ed.Apply);
   }
  }
  /// <summary>
  /// Dialog state for one entry. Preview and Validate both build an entry through DraftEntry, but
  /// only Validate keeps it in draft for Apply. attached is a working copy of the original's list,
  /// so dropping the dialog leaves the entry's attachments untouched.
  /// </summary>
  sealed class EntryEditor{
   public MainWindow owner;public EditDialog dialog;public List<AttachmentData> attached;public Entry original;public string entryId;
   public EditableDate date;public string[] kinds;public ComboBox kind;public TextBox paymentName,money,description,share,note;public Label preview;public CheckBox personal;public CategorySelector category;
   /// <summary>
   /// sizing blocks re-entry into ResizeDetails while it changes field heights.
   /// </summary>
   public ListBox files;public FieldFrame filesFrame;public FlowLayoutPanel buttons;public NiceButton saveFile,removeFile;public bool sizing;public Entry draft;
   /// <summary>
   /// The size is the decoded byte count divided by 1024 in integers, so 1500 bytes shows "1 kB"
   /// and 900 bytes "0 kB". The list follows attached in order, so a list index is also an attached
   /// index. The last file is selected.
   /// </summary>
   public void ShowFiles(){files.Items.Clear();foreach(var file in attached)files.Items.Add(file.name+" ("+Convert.FromBase64String(file.content).Length/1024+" kB)");if(files.Items.Count>0)files.SelectedIndex=files.Items.Count-1;ResizeDetails();}
   /// <summary>
   /// The limit of 5242880 bytes is 5 MB. An oversized file throws mid-loop; the files picked before
   /// it stay attached and are shown first. The SHA-256 is stored as lowercase hex without dashes.
   /// </summary>
   public void AddFiles(){using(var open=new OpenFileDialog{Multiselect=true,Title="Přidat přílohy"}){if(open.ShowDialog(dialog)!=DialogResult.OK)return;foreach(string path in open.FileNames){var info=new FileInfo(path);if(info.Length>5242880L){ShowFiles();throw new Exception("Soubor "+info.Name+" přesahuje 5 MB.");}var bytes=File.ReadAllBytes(path);string hash;using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();attached.Add(new AttachmentData{name=Path.GetFileName(path),content=Convert.ToBase64String(bytes),sha256=hash});}ShowFiles();}}
   /// <summary>
   /// Throws when nothing is selected. The stored Base64 content is decoded and written unchanged.
   /// </summary>
   public void SaveSelectedFile(){if(files.SelectedIndex<0)throw new Exception("Nejprve vyberte přílohu.");var item=attached[files.SelectedIndex];using(var save=new SaveFileDialog{FileName=item.name,Title="Uložit kopii přílohy"}){if(save.ShowDialog(dialog)==DialogResult.OK)File.WriteAllBytes(save.FileName,Convert.FromBase64String(item.content));}}
   public void RemoveSelectedFile(){if(files.SelectedIndex>=0){attached.RemoveAt(files.SelectedIndex);ShowFiles();}}
   /// <summary>
   /// Simulates the panel's wrapping to find its height. A control starts a new row when it would
   /// pass the width and its row already holds one. With width 300 and controls 146, 136 and 96
   /// wide, the third wraps, giving two rows. Hidden controls are skipped only once the dialog is
   /// visible, since before that every control reports Visible false. The result is at least 46.
   /// </summary>
   public void FitButtons(){int available=Math.Max(1,buttons.ClientSize.Width);int line=0,total=0,lineHeight=0;foreach(Control control in buttons.Controls){if(!control.Visible&&dialog.Visible)continue;int width=control.Width+control.Margin.Horizontal;if(line>0&&line+width>available){total+=lineHeight;line=0;lineHeight=0;}line+=width;lineHeight=Math.Max(lineHeight,control.Height+control.Margin.Vertical);}dialog.SetExtraHeight(buttons,Math.Max(46,total+lineHeight));}
   public void OnButtonsChanged(object sender,EventArgs e)=>FitButtons();
   /// <summary>
   /// Empty notes are measured as one space, so the field keeps one line's height. The note is held
   /// between 38 and 160 pixels. The file list and its save/remove buttons appear only with
   /// attachments, and the list is held between 48 and 110. SetFieldHeight resizes the note, which
   /// raises SizeChanged back into this method; the sizing flag stops that loop.
   /// </summary>
   public void ResizeDetails(){if(sizing)return;sizing=true;try{int width=Math.Max(80,note.ClientSize.Width);int height=TextRenderer.MeasureText(note.Text.Length==0?" ":note.Text,note.Font,new Size(width,int.MaxValue),TextFormatFlags.TextBoxControl|TextFormatFlags.WordBreak|TextFormatFlags.NoPadding).Height;dialog.SetFieldHeight(note,Math.Min(160,Math.Max(38,height+FieldFrame.FrameAllowance)));bool any=attached.Count>0;dialog.SetFieldVisible(filesFrame,any);if(any)dialog.SetFieldHeight(filesFrame,Math.Max(48,Math.Min(110,attached.Count*files.ItemHeight+FieldFrame.FrameAllowance)));saveFile.Visible=removeFile.Visible=any;FitButtons();dialog.FitContentToScreen();}finally{sizing=false;}}
   public void OnDetailsChanged(object sender,EventArgs e)=>ResizeDetails();
   public void OnDetailsResized(object sender,EventArgs e){if(dialog.Visible)ResizeDetails();}
   /// <summary>
   /// Share and the personal flag apply only to non-custom expense kinds outside personal and
   /// payments projects. The share label divides the parsed value by 100, so 2500 reads as 25 % for
   /// the debtor and 75 % for the creditor. Values above 10000 or unparsable text get the plain
   /// label. The impact is the change in the "debt" total between the project and a JSON deep copy
   /// holding the candidate. A rise shows "+" in blue, and zero or less shows green. Any failure,
   /// such as an unparsable amount, shows the muted hint.
   /// </summary>
   public void UpdatePreview(){string selectedKind=kinds[kind.SelectedIndex];bool shared=owner.IsExpense(selectedKind)&&selectedKind!="custom"&&owner.P.mode!="personal"&&owner.P.mode!="payments";share.Enabled=shared;personal.Enabled=shared;paymentName.Enabled=selectedKind=="custom";dialog.SetFieldVisible(share,shared);try{long value=Logic.Money(share.Text);dialog.SetFieldLabel(share,value>10000L?"Podíl "+owner.P.debtor+" (0 až 100 %)":"Rozdělení nákladu: "+owner.P.debtor+" "+((decimal)value/100).ToString("0.##")+" % · "+owner.P.creditor+" "+((decimal)(10000L-value)/100).ToString("0.##")+" %");}catch{dialog.SetFieldLabel(share,"Podíl "+owner.P.debtor+" (0 až 100 %)");}dialog.SetFieldVisible(personal,shared);dialog.SetFieldVisible(paymentName,selectedKind=="custom");ResizeDetails();try{var candidate=owner.DraftEntry(original,date.Value.ToString("yyyy-MM-dd"),selectedKind,money.Text,share.Text,"Náhled",category.Text,note.Text,personal.Checked,attached);var copy=Logic.Json().Deserialize<Project>(Logic.Encode(owner.P));if(entryId==null)copy.items.Add(candidate);else copy.items[copy.items.FindIndex(x=>x.id==entryId)]=candidate;long before=Logic.Totals(owner.P)["debt"];long after=Logic.Totals(copy)["debt"];long change=after-before;if(selectedKind=="custom"&&owner.P.mode!="personal"&&owner.P.mode!="payments"){preview.Text="Vlastní platba se započítá do svého panelu. Dluh ani společné vyrovnání nezmění.";return;}preview.Text=(entryId==null?"Dopad nové položky: ":"Změna oproti uložené položce: ")+(change>0L?"+":"")+Logic.Cash(owner.P.currency,change)+"\r\n"+(owner.P.mode=="payments"?"Celkem zaplaceno":Logic.BudgetOnly(owner.P)?"Zůstatek":"Dluh")+" po uložení: "+Logic.Cash(owner.P.currency,after);preview.ForeColor=change<=0L?Color.FromArgb(23,120,80):MainWindow.Blue;}catch{preview.Text="Po zadání částky se zobrazí dopad na zůstatek.";preview.ForeColor=MainWindow.Muted;}}
   public void OnFieldChanged(object sender,EventArgs e)=>UpdatePreview();
   /// <summary>
   /// A blank description on a custom entry falls back to the payment name. The whole database copy
   /// with the draft in place is checked by Logic.Validate, so any rule it enforces rejects the
   /// dialog before anything is stored.
   /// </summary>
   public bool Validate(){draft=owner.DraftEntry(original,date.Value.ToString("yyyy-MM-dd"),kinds[kind.SelectedIndex],money.Text,share.Text,string.IsNullOrWhiteSpace(description.Text)&&kinds[kind.SelectedIndex]=="custom"?paymentName.Text:description.Text,category.Text,note.Text,personal.Checked,attached);draft.paymentName=paymentName.Text.Trim();var copy=Logic.Clone(owner.store.Db);var project=owner.Selected(copy);if(entryId==null)project.items.Add(draft);else project.items[project.items.FindIndex(x=>x.id==entryId)]=draft;Logic.Validate(copy);return true;}
   /// <summary>
   /// Runs inside Change on the database passed in. Delete removes every item with the id, and edit
   /// replaces the item at the same position.
   /// </summary>
   public void Apply(Database d){var project=owner.Selected(d);if(dialog.Action=="delete")project.items.RemoveAll(x=>x.id==entryId);else if(entryId==null)project.items.Add(draft);else project.items[project.items.FindIndex(x=>x.id==entryId)]=draft;}
  }
  sealed class ProjectSettingsEditor{
   public MainWindow owner;public EditDialog dialog;
   public TextBox name,date,title,creditor,debtor,budgetOpening,share,initialShare;public List<TextBox> opening;public bool shared;public CheckBox confirm,history;
   /// <summary>
   /// The loan field is always shown. Paid needs "Upravit dřívější částky". The shared-expense
   /// openings and their share also need the project to have shared expenses. The confirmation box
   /// appears with the history box.
   /// </summary>
   public void ShowHistory(){dialog.SetFieldVisible(opening[1],history.Checked);dialog.SetFieldVisible(opening[2],shared&&history.Checked);dialog.SetFieldVisible(opening[3],shared&&history.Checked);dialog.SetFieldVisible(initialShare,shared&&history.Checked);dialog.SetFieldVisible(confirm,history.Checked);}
   public void OnHistoryChanged(object sender,EventArgs e)=>ShowHistory();
   /// <summary>
   /// Every amount field is parsed so bad text fails here rather than in Apply. The budget opening
   /// is parsed only when its text differs from the stored value. Unless both history and
   /// confirmation are ticked, the opening amounts and opening share must equal the saved ones.
   /// Changing the initial loan alone therefore fails with "Potvrďte změnu nastavení."
   /// </summary>
   public bool Validate(){if(string.IsNullOrWhiteSpace(name.Text)||string.IsNullOrWhiteSpace(creditor.Text)||string.IsNullOrWhiteSpace(debtor.Text))throw new Exception("Vyplňte název a účastníky.");if(Logic.Money(share.Text)>10000L||Logic.Money(initialShare.Text)>10000L)throw new Exception("Podíl musí být mezi 0 a 100 %.");ReadProjectDate(date);if((Logic.Mechanics(owner.P)&Logic.BudgetMechanic)!=0&&budgetOpening.Text!=Logic.DecimalText(owner.P.budgetOpening))Logic.Money(budgetOpening.Text);foreach(var box in opening)Logic.Money(box.Text);bool unchanged;if(!history.Checked||!confirm.Checked)unchanged=Logic.Money(initialShare.Text)==(owner.P.openingShare??owner.P.share)&&Logic.Money(opening[0].Text)==owner.P.open.loan&&Logic.Money(opening[1].Text)==owner.P.open.paid&&Logic.Money(opening[2].Text)==owner.P.open.a&&Logic.Money(opening[3].Text)==owner.P.open.b;else unchanged=true;if(!unchanged)throw new Exception("Potvrďte změnu nastavení.");return true;}
   /// <summary>
   /// An unchanged budget-opening text keeps the stored number exactly instead of re-parsing its
   /// display form. The budget check here reads the project inside d.
   /// </summary>
   public void Apply(Database d){var project=owner.Selected(d);project.name=name.Text.Trim();project.startDate=ReadProjectDate(date);project.title=title.Text;project.creditor=creditor.Text.Trim();project.debtor=debtor.Text.Trim();if((Logic.Mechanics(project)&Logic.BudgetMechanic)!=0)project.budgetOpening=budgetOpening.Text==Logic.DecimalText(owner.P.budgetOpening)?owner.P.budgetOpening:Logic.Money(budgetOpening.Text);project.share=(int)Logic.Money(share.Text);project.openingShare=(int)Logic.Money(initialShare.Text);project.open=new Opening{loan=Logic.Money(opening[0].Text),paid=Logic.Money(opening[1].Text),a=Logic.Money(opening[2].Text),b=Logic.Money(opening[3].Text)};}
  }
  sealed class AuditView{
   public DataGridView table;public TextBox before,after;
   /// <summary>
   /// Only rows whose Tag is an AuditRecord fill the before/after boxes; the boxes keep their text
   /// otherwise.
   /// </summary>
   public void OnSelectionChanged(object sender,EventArgs e){if(table.CurrentRow==null)return;var record=table.CurrentRow.Tag as AuditRecord;if(record!=null){before.Text=record.before;after.Text=record.after;}}
  }
  sealed class AutoBackupEditor{
   public MainWindow owner;public CheckBox email,encrypt;public TextBox password,again;
   /// <summary>
   /// Passwords must match and, when given, have at least 5 characters. Encryption needs either a
   /// new password or a stored one. E-mail sending needs valid master and sender addresses, an SMTP
   /// host, and an SMTP password from the session or storage.
   /// </summary>
   public bool Validate(){if(password.Text!=again.Text)throw new Exception("Hesla se neshodují.");if(password.Text!=""&&password.Text.Length<5)throw new Exception("Heslo musí mít nejméně 5 znaků.");if(encrypt.Checked&&password.Text==""&&owner.ReadAutoSecret()=="")throw new Exception("Zadejte heslo automatických záloh.");if(email.Checked){new MailAddress(owner.store.Db.mail.master);new MailAddress(owner.store.Db.mail.from);if(string.IsNullOrWhiteSpace(owner.store.Db.mail.host))throw new Exception("Nejprve nastavte SMTP účet.");if(string.IsNullOrEmpty(owner.sessionPassword)&&owner.ReadCredential()=="")throw new Exception("Pro automatické odesílání nejprve uložte SMTP heslo v nastavení e-mailu.");}return true;}
  }
  sealed class PeriodPicker{
   public ComboBox mode;public EditableDate from,to;
   /// <summary>
   /// Index 0 disables both dates, index 1 enables both as a range, and any other index enables
   /// only "from".
   /// </summary>
   public void Enable(){from.Enabled=mode.SelectedIndex!=0;to.Enabled=mode.SelectedIndex==1;}
   public void OnModeChanged(object sender,EventArgs e)=>Enable();
   /// <summary>
   /// Only the range mode compares the dates.
   /// </summary>
   public bool Validate(){if(mode.SelectedIndex==1&&from.Value.Date>to.Value.Date)throw new Exception("Datum Od nesmí být později než Do.");return true;}
  }
  sealed class PreviewSelfTest{
   public MainWindow owner;public List<string> results;public string category,report;public System.Windows.Forms.Timer timer;
   /// <summary>
   /// Adds two sample entries to the selected project in the database given.
   /// </summary>
   public void AddSamples(Database d){var project=owner.Selected(d);project.items.Add(new Entry{description="Filtrační materiál",kind="a",amount=10000L,share=2500,category=category});project.items.Add(new Entry{description="Filtrační splátka",kind="paid",amount=20000L,share=5000,category="Jiné"});}
   /// <summary>
   /// Polls until an EditDialog is open, then stops the timer so the form is filled once. The first
   /// five text boxes and the third choice are filled in control-tree order, and the test requires
   /// the impact label to contain "250 Kč". On success it clicks "Uložit". On failure it writes the
   /// report, cancels the dialog and rethrows.
   /// </summary>
   public void OnTick(object sender,EventArgs e){var dialog=Application.OpenForms.OfType<EditDialog>().FirstOrDefault();if(dialog==null)return;timer.Stop();try{var boxes=Descendants(dialog).OfType<TextBox>().ToArray();boxes[0].Text="1000";boxes[1].Text="25";boxes[2].Text="Náhled s vlastním podílem";boxes[3].Text="Test";boxes[4].Text="Poznámka";Descendants(dialog).OfType<ComboBox>().First().SelectedIndex=2;var impact=Descendants(dialog).OfType<Label>().First(l=>l.Text.StartsWith("Dopad nové položky:"));if(!impact.Text.Contains("250 Kč"))throw new Exception("Náhled dopadu není 250 Kč.");results.Add("PASS: Živý náhled ukazuje přesný dopad vlastního podílu.");Descendants(dialog).OfType<NiceButton>().First(b=>b.Text=="Uložit").PerformClick();}catch(Exception ex){File.WriteAllText(report,"FAIL: "+ex);dialog.DialogResult=DialogResult.Cancel;dialog.Close();throw;}}
  }
  sealed class ReportOptions{
   public EditDialog dialog;public ComboBox report,period;public EditableDate from,to;public CheckBox outstanding;
   /// <summary>
   /// Report index 0 is the non-periodic report, which shows only the outstanding option. Period 1
   /// shows both dates, period 2 shows one date labelled "Den výpisu", and period 0 shows no dates.
   /// </summary>
   public void Layout(){bool periodic=report.SelectedIndex>0;dialog.SetFieldVisible(period,periodic);dialog.SetFieldVisible(from,periodic&&period.SelectedIndex>0);dialog.SetFieldLabel(from,period.SelectedIndex==2?"Den výpisu":"Od");dialog.SetFieldVisible(to,periodic&&period.SelectedIndex==1);dialog.SetFieldVisible(outstanding,!periodic);dialog.FitContentToScreen();}
   public void OnReportChanged(object sender,EventArgs e)=>Layout();
   public void OnPeriodChanged(object sender,EventArgs e)=>Layout();
   public bool Validate(){if(report.SelectedIndex>0&&period.SelectedIndex==1&&from.Value.Date>to.Value.Date)throw new Exception("Datum Od nesmí být později než Do.");return true;}
  }
  sealed class ReportPreview{
   public IPagedReport report;public string title;public Form preview;
   /// <summary>
   /// Characters invalid in file names become '_', and trailing spaces and dots are removed, so
   /// "Leden/Únor." becomes "Leden_Únor".
   /// </summary>
   public void SavePdf(){string file=string.Concat(title.Select(x=>Path.GetInvalidFileNameChars().Contains(x)?'_':x)).Trim().TrimEnd('.');using(var save=new SaveFileDialog{Filter="PDF (*.pdf)|*.pdf",FileName=file+".pdf"}){if(save.ShowDialog(preview)!=DialogResult.OK)return;report.SavePdf(save.FileName);MessageBox.Show(preview,"PDF bylo uloženo.","Rozpočítáno");}}
   public void Print()=>PrintJobs(preview,report,title);
   public void OnShown(object sender,EventArgs e)=>Theme.Apply(preview);
  }
  sealed class ReportPager{
   public IPagedReport report;public PictureBox picture;public Label number;public int page;public NiceButton previous,next;
   public void ShowPrevious(){page--;ShowPage();}
   public void ShowNext(){page++;ShowPage();}
   /// <summary>
   /// The old image is disposed only after the new one is set, so the PictureBox never shows a
   /// disposed image. The counter is 1-based. The step methods do no bounds check and rely on these
   /// buttons being disabled at either end.
   /// </summary>
   public void ShowPage(){var old=picture.Image;picture.Image=report.Render(page);if(old!=null)old.Dispose();number.Text=(page+1)+" / "+report.PageCount;previous.Enabled=page>0;next.Enabled=page+1<report.PageCount;}
  }
  sealed class ReportPrinter{
   public IPagedReport report;public int page;
   /// <summary>
   /// Each page is scaled to fit the margins without distortion and centred. A 1000×1400 image in
   /// 650×900 bounds gets scale min(0.65, 0.643) = 0.643, giving about 643×900 with a 3.6 pixel
   /// left offset. page advances per call until PageCount.
   /// </summary>
   public void PrintPage(object sender,PrintPageEventArgs e){using(var image=report.Render(page)){var bounds=e.MarginBounds;float scale=Math.Min((float)bounds.Width/image.Width,(float)bounds.Height/image.Height);float width=image.Width*scale,height=image.Height*scale;e.Graphics.DrawImage(image,bounds.X+(bounds.Width-width)/2f,bounds.Y+(bounds.Height-height)/2f,width,height);}e.HasMorePages=++page<report.PageCount;}
  }
  sealed class ProjectNameCheck{
   public TextBox name;
   public bool Validate(){if(string.IsNullOrWhiteSpace(name.Text))throw new Exception("Zadej název projektu.");return true;}
  }
  sealed class JobsWorkspaceEditor{
   public CheckBox enabled;public TextBox title;
   public bool Validate(){if(string.IsNullOrWhiteSpace(title.Text))throw new Exception("Zadej název přehledu.");return true;}
   /// <summary>
   /// The title is stored trimmed.
   /// </summary>
   public void Apply(JobsWorkspace jobs){jobs.enabled=enabled.Checked;jobs.title=title.Text.Trim();}
  }
 }
}
