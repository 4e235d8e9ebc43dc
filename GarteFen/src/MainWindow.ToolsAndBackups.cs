/*
 * Runs the project, backup, mail and billing commands of the main window, plus two scripted UI
 * runs that drive its own dialogs. Most editors build an EditDialog, attach a Validator closure
 * that must return true before OK is accepted, and then apply the result either through Change on
 * the selected project or by cloning store.Db, editing the clone and passing it to store.Save.
 * Backups are written by store.Backup with an optional password and read back through
 * BackupCodec.Unpack. The SMTP password is kept in sessionPassword and can also be saved per
 * Windows user in a file at CredentialPath. SendBackup uses the session value first and the stored
 * one second.
 */
namespace GarteFen;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

public partial class MainWindow:Form{
 /// <summary>
 /// Locking needs a local profile with a PIN, and a missing PIN is set up first. Only unlocking
 /// asks for the PIN. The old state is read before Change so the delegate stores its opposite. Undo
 /// is then cleared, which means snapshots taken before the lock change can no longer be saved
 /// back.
 /// </summary>
 void ToggleLock(){var me=LocalAccounts.Current;if(me==null)throw new Exception("Otevři svůj místní profil.");if(!me.HasPin){ConfigurePin();if(!me.HasPin)return;}bool locked=P.locked;if(locked&&!ConfirmPin("Odemknout projekt"))return;Change(d=>d.projects.First(x=>x.id==store.Db.selected).locked=!locked,true);undo.Clear();RefreshAll();}
 /// <summary>
 /// Undo is refused while any project is locked, not just the selected one. The top snapshot is
 /// saved before it is popped, so it stays on the stack if Save throws.
 /// </summary>
 void UndoLegacy(){if(undo.Count==0||store.Db.projects.Any(x=>x.locked))return;store.Save(undo.Peek());undo.Pop();RefreshAll();}
 void EditNote(){if(P.locked)return;using(var d=new EditDialog("Poznámky projektu",540)){d.Height=330;var note=d.TextField("Text poznámky",P.note,true);if(d.ShowDialog(this)==DialogResult.OK)Change(x=>x.projects.First(p=>p.id==x.selected).note=note.Text.Trim(),false);}}
 /// <summary>
 /// The Validator needs every text filled in and the share and all four opening amounts to parse.
 /// It also needs either the confirmation box ticked or all five numbers equal to their stored
 /// values. For example, changing the share from 50 to 40 without the tick keeps OK blocked. The
 /// opening list is filled in the order loan, paid, a, b, so indexes 0 to 3 follow that order.
 /// </summary>
 void SettingsLegacy(){if(P.locked)return;using(var d=new EditDialog("Nastavení projektu",540)){var name=d.TextField("Název projektu",P.name);var title=d.TextField("Nadpis dluhu",P.title);var creditor=d.TextField("Věřitel / první účastník",P.creditor);var debtor=d.TextField("Dlužník / druhý účastník",P.debtor);var share=d.TextField("Podíl druhého účastníka na společných nákladech (%)",Logic.DecimalText(P.share));var opening=new List<TextBox>();foreach(string k in new[]{"loan","paid","a","b"})opening.Add(d.TextField("Počáteční stav: "+KindName(k)+" ("+Logic.CurrencyUnit(P.currency)+")",Logic.DecimalText(k=="loan"?P.open.loan:k=="paid"?P.open.paid:k=="a"?P.open.a:P.open.b)));var confirm=d.Check("Potvrzuji přepočet celého projektu",false);d.DeleteButton("Smazat projekt");d.Validator=delegate{long f;return name.Text.Trim()!=""&&!string.IsNullOrWhiteSpace(title.Text)&&!string.IsNullOrWhiteSpace(creditor.Text)&&!string.IsNullOrWhiteSpace(debtor.Text)&&Logic.Decimal(share.Text,out f)&&opening.All(x=>Logic.Decimal(x.Text,out f))&&(confirm.Checked||Logic.Amount(share.Text)==P.share&&Logic.Amount(opening[0].Text)==P.open.loan&&Logic.Amount(opening[1].Text)==P.open.paid&&Logic.Amount(opening[2].Text)==P.open.a&&Logic.Amount(opening[3].Text)==P.open.b);};
      if(d.ShowDialog(this)!=DialogResult.OK)return;
      // The last project cannot be deleted. A backup with an empty password is taken before
      // removal. Because at least two projects existed, projects[0] is still present when it
      // becomes the new selection.
      if(d.Action=="delete"){if(store.Db.projects.Count==1)throw new Exception("Poslední projekt nelze smazat.");store.Backup("","Pred-smazanim-projektu");Change(delegate(Database db){db.projects.RemoveAll(x=>x.id==db.selected);db.selected=db.projects[0].id;},false);return;}
      // The values are parsed again here; the fallbacks of 50 for the share and 0 for opening
      // amounts apply only if parsing fails. The parsed share is cast to int.
      Change(delegate(Database db){var p=db.projects.First(x=>x.id==db.selected);p.name=name.Text.Trim();p.title=title.Text.Trim();p.creditor=creditor.Text.Trim();p.debtor=debtor.Text.Trim();p.share=Logic.Decimal(share.Text,out var v)?(int)v:50;p.open=new Opening{loan=Logic.Decimal(opening[0].Text,out v)?v:0,paid=Logic.Decimal(opening[1].Text,out v)?v:0,a=Logic.Decimal(opening[2].Text,out v)?v:0,b=Logic.Decimal(opening[3].Text,out v)?v:0};},false);
 }}
 /// <summary>
 /// Each panel id is copied into a loop local so that every menu closure edits its own panel. Show
 /// does not block, so messages are pumped until the menu is hidden, and only then does finally
 /// dispose it.
 /// </summary>
 void PanelsLegacy(){var menu=Theme.Menu();try{menu.Items.Add("Přidat panel",null,delegate{Safe(delegate{EditPanel(null);});});foreach(var item in P.panels){string id=item.id;menu.Items.Add("Upravit: "+item.title,null,delegate{Safe(delegate{EditPanel(id);});});}menu.Show(Cursor.Position);Application.DoEvents();while(menu.Visible)Application.DoEvents();}finally{if(menu!=null)menu.Dispose();}}
 void AddPaymentCard(){
  // A name is rejected when it is empty, longer than 80 characters, or equal (trimmed,
  // case-insensitive) to the text of an existing custom panel. The new panel uses the name as both
  // its title and its matching text.
  using(var d=new EditDialog("Přidat kartu platby",540)){d.Height=285;var name=d.TextField("Název platby","");d.Info("Karta sčítá platby s tímto názvem. Tlačítko + Platba ho rovnou předvyplní.");d.Validator=delegate{string v=name.Text.Trim();return v!=""&&v.Length<=80&&P.panels.All(x=>x.kind!="custom"||(x.text??"").Trim().ToLower()!=v.ToLower());};if(d.ShowDialog(this)!=DialogResult.OK)return;string title=name.Text.Trim();Change(delegate(Database x){x.projects.First(p=>p.id==x.selected).panels.Add(new PanelData{title=title,kind="custom",text=title});},false);}
 }
 /// <summary>
 /// A null id creates a new panel; any other id edits the existing one. kinds runs parallel to the
 /// labels shown in the Choice, and the selected index maps back through it. Payments mode offers
 /// only custom. Budget income and expense panels keep their own kind. The name field is enabled
 /// only for custom. The amount must be blank or parseable.
 /// </summary>
 void EditPanel(string id){if(P.locked)return;PanelData p=id==null?new PanelData():P.panels.First(x=>x.id==id);using(var d=new EditDialog("Upravit panel",540)){d.Height=540;var title=d.TextField("Název panelu",p.title);string[]kinds=P.mode=="payments"?new[]{"custom"}:new[]{"paid","loan","a","b","balance","custom","reverse","personal"};if(p.kind=="budgetIncome"||p.kind=="budgetExpense")kinds=new[]{p.kind};var type=d.Choice("Obsah",p.kind=="budgetIncome"?new[]{"Příjmy"}:(p.kind=="budgetExpense"?new[]{"Výdaje"}:(P.mode=="payments"?new[]{"Vlastní platba"}:new[]{"Splátky","Půjčky / příjmy","Výdaje prvního účastníka","Výdaje druhého účastníka","Vyrovnání výdajů","Vlastní platba","Platby opačným směrem","Osobní výdaje"})),Array.IndexOf(kinds,p.kind));var name=d.TextField("Označení vlastní platby",p.kind=="custom"?p.text:"");var amount=d.TextField("Předvyplněná částka (Kč, volitelné)",p.defaultAmount>0?Logic.DecimalText(p.defaultAmount):"");Action enable=delegate{bool on=kinds[type.SelectedIndex]=="custom";name.Enabled=on;amount.Enabled=true;};type.SelectedIndexChanged+=delegate{enable();};enable();d.Info("Vlastní platba sčítá pouze skutečně zapsané platby stejného označení. Částka se předvyplní přes + Platba. Prázdné pole znamená ruční zadání.");if(id!=null)d.DeleteButton("Odebrat panel");d.Validator=delegate{long f=0;return title.Text.Trim()!=""&&(kinds[type.SelectedIndex]!="custom"||name.Text.Trim()!="")&&(amount.Text.Trim()==""||Logic.Decimal(amount.Text,out f));};
    if(d.ShowDialog(this)!=DialogResult.OK)return;
    // The panel list is looked up again inside the delegate, and edits are applied to the panel
    // found there by id. A blank or unparseable amount becomes 0, and a negative one is stored as
    // its absolute value, so "-250" is saved positive. Non-custom kinds get their text cleared.
    Change(delegate(Database x){var panels=x.projects.First(a=>a.id==x.selected).panels;if(d.Action=="delete"){panels.RemoveAll(a=>a.id==id);return;}string kind=kinds[type.SelectedIndex];long defaultAmount = amount.Text.Trim()=="" || !Logic.Decimal(amount.Text,out long val)?0:Math.Abs(val);if(id==null){panels.Add(new PanelData{title=title.Text.Trim(),kind=kind,text=kind=="custom"?name.Text.Trim():"",defaultAmount=defaultAmount});}else{var item=panels.First(a=>a.id==id);item.title=title.Text.Trim();item.kind=kind;item.text=item.kind=="custom"?name.Text.Trim():"";item.defaultAmount=defaultAmount;}},false);}}
 /// <summary>
 /// Every action except the status box runs through Safe. In the status box an empty timestamp is
 /// shown as not yet made or sent. The menu uses the same pump-then-dispose pattern as
 /// PanelsLegacy.
 /// </summary>
 void BackupsLegacy(){var menu=Theme.Menu();try{menu.Items.Add("Vytvořit zálohu na disku",null,delegate{Safe(CreateBackup);});menu.Items.Add("Odeslat zálohu na hlavní e-mail",null,delegate{Safe(delegate{SendBackup();});});menu.Items.Add("Obnovit ze zálohy (také stažené z e-mailu)",null,delegate{Safe(RestoreBackup);});menu.Items.Add("Nastavit hlavní e-mail a odesílání",null,delegate{Safe(MailConfig);});menu.Items.Add("Zobrazit poslední úspěšné zálohy",null,delegate{MessageBox.Show(this,"Záloha na disku: "+(store.Db.mail.lastBackup==""?"zatím nevytvořena":store.Db.mail.lastBackup)+"\r\n\r\nE-mail úspěšně předaný serveru: "+(store.Db.mail.lastSent==""?"zatím neodeslán":store.Db.mail.lastSent),"Stav záloh");});menu.Show(Cursor.Position);Application.DoEvents();while(menu.Visible)Application.DoEvents();}finally{if(menu!=null)menu.Dispose();}}
 /// <summary>
 /// Returns null on cancel, an empty string for an unencrypted backup, or a password of at least 5
 /// characters that matches the repeat field. Callers abort on null but accept the empty string.
 /// </summary>
 string AskBackupPassword(){using(var d=new EditDialog("Ochrana zálohy",540)){d.Height=410;var p=d.TextField("Heslo zálohy (prázdné = nešifrovaná záloha)","",false,true);var again=d.TextField("Zopakujte heslo","",false,true);d.Info("Šifrovanou zálohu lze obnovit jen s tímto heslem. Heslo není součástí zálohy. Minimálně 5 znaků.");d.Validator=delegate{return p.Text==again.Text&&(p.Text==""||p.Text.Length>=5);};return d.ShowDialog(this)==DialogResult.OK?p.Text:null;}}
 /// <summary>
 /// The backup file is written before lastBackup is set, so the new timestamp is saved only to the
 /// store and not into that backup.
 /// </summary>
 void CreateBackup(){string p=AskBackupPassword();if(p==null)return;string path=store.Backup(p,"Zaloha");Database c=Logic.Clone(store.Db);c.mail.lastBackup=DateTime.Now.ToString("g");store.Save(c);MessageBox.Show(this,"Záloha byla vytvořena:\r\n\r\n"+path,"Záloha dokončena");}
 /// <summary>
 /// Restore is blocked while any project is locked, and files over 64 MiB are refused. The text is
 /// first read as a JSON dictionary. Only when its format entry equals the encrypted tag is a
 /// password requested; otherwise pw stays empty. Cancelling the password prompt aborts the
 /// restore.
 /// </summary>
 void RestoreBackup(){if(store.Db.projects.Any(x=>x.locked))throw new Exception("Před obnovením dat odemkněte všechny projekty.");using(var d=new OpenFileDialog(){Title="Vyberte zálohu staženou z e-mailu nebo z disku",Filter="Záloha Rozpočítáno (*.dumbackup;*.json)|*.dumbackup;*.json|Všechny soubory (*.*)|*.*"}){if(d.ShowDialog(this)!=DialogResult.OK)return;var fi=new FileInfo(d.FileName);if(fi.Length>64*1024*1024)throw new Exception("Soubor zálohy je příliš velký.");string backupText=File.ReadAllText(d.FileName,Encoding.UTF8),pw="";var envelope=Logic.Json().Deserialize<Dictionary<string,object>>(backupText);if(envelope!=null&&envelope.ContainsKey("format")&&Convert.ToString(envelope["format"])=="GarteFenEncrypted"){using(var pd=new EditDialog("Heslo zálohy",540)){pd.Height=260;var p=pd.TextField("Heslo","",false,true);if(pd.ShowDialog(this)!=DialogResult.OK)return;pw=p.Text;}}var b=BackupCodec.Unpack(backupText,pw);
      // When the sync login file exists, the backup goes to the sync import, and the local replace
      // below is skipped.
      if(File.Exists(SyncLoginPath)){ImportBackupIntoSyncProfile(b);return;}
      // Both owner ids must be non-empty and differ for the backup to count as another profile. An
      // empty value on either side is treated as the same profile.
      bool differentProfile=store.OwnerSubject!=""&&!string.IsNullOrEmpty(b.ownerSubject)&&b.ownerSubject!=store.OwnerSubject;
      if(differentProfile&&!ConfirmPin("Ověření obnovy do tohoto profilu"))return;
      string names=string.Join("\r\n",b.projects.Select(p=>"• "+p.name+" ("+p.items.Count+" položek)"));
      if(MessageBox.Show(this,(differentProfile?"Záloha byla vytvořena v jiném místním profilu. Převzít ji do aktuálního profilu?\r\nPřevedené projekty se odemknou.\r\n\r\n":"Obnovit tyto projekty?\r\n\r\n")+names+"\r\n\r\nSoučasná data budou nahrazena. Nejdříve vytvořím záchrannou zálohu.","Potvrzení obnovy",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
      // The restored data takes the name and e-mail of the open local account, so the backup does
      // not carry over another profile's identity.
      if(LocalAccounts.Current!=null){b.profileName=LocalAccounts.Current.name;b.mail.master=LocalAccounts.Current.email;}
      // After restore the session SMTP password and the stored credential file are both dropped.
      // Undo is cleared because its snapshots describe the replaced data.
      store.Restore(b,differentProfile);sessionPassword="";if(File.Exists(CredentialPath))File.Delete(CredentialPath);undo.Clear();RefreshAll();MessageBox.Show(this,"Data byla obnovena. Původní data najdete v záloze Pred-obnovou ve složce Zalohy.");}}
 string CredentialPath=>Path.Combine(store.Root,"prihlaseni-windows.dat");
 /// <summary>
 /// Decrypts with DPAPI for the current Windows user. Any failure returns an empty string, exactly
 /// as if no password were stored. This includes a file written under another user or a damaged
 /// file.
 /// </summary>
 string ReadCredential(){try{if(File.Exists(CredentialPath))return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(CredentialPath),null,DataProtectionScope.CurrentUser));}catch{}return "";} 
  /// <summary>
  /// The recipient is the open account's e-mail, or the stored master address when no account is
  /// open.
  /// </summary>
  void MailConfig(){using(var d=new EditDialog("Hlavní e-mail a odesílání",540)){var m=store.Db.mail;string destination=LocalAccounts.Current==null?m.master:LocalAccounts.Current.email;d.Info("Zálohy a obnova PINu používají e-mail z profilu. Zde nastavuješ pouze připojení pro odesílání pošty.");d.Info("Příjemce zálohy: "+destination+" · e-mail z tvého profilu.");
 var sender=string.IsNullOrWhiteSpace(m.from)?destination:m.from;
 // The host field is pre-filled with the gmail.com SMTP host only when no host is stored and the
 // sender ends in one of the two gmail domains.
 var fromF=d.TextField("Odesílací e-mail",sender);var host=d.TextField("SMTP server (např. smtp.gmail.com)",string.IsNullOrWhiteSpace(m.host)&&(sender.EndsWith("@gmail.com",StringComparison.OrdinalIgnoreCase)||sender.EndsWith("@googlemail.com",StringComparison.OrdinalIgnoreCase))?"smtp.gmail.com":m.host);
 var user=d.TextField("Uživatelské jméno SMTP",string.IsNullOrWhiteSpace(m.user)?sender:m.user);
 // The password field always starts empty and is never pre-filled from the stored credential.
 var pass=d.TextField("Heslo pro aplikaci / SMTP (ne hlavní heslo účtu)","",false,true);var save=d.Check("Uložit heslo šifrovaně pro tento účet Windows",false);
 d.Info("Připojení STARTTLS, port 587. Na jiném počítači může být nutné heslo zadat znovu. Google a jiné služby mohou vyžadovat heslo pro aplikaci; samotné přihlášení přes Google zde není podporované.");
  var clear=d.Check("Odstranit dříve uložené heslo",false);
  // The sender text must parse as a MailAddress and equal the recipient address. Host and user
  // must also be non-empty.
  d.Validator=delegate{return new MailAddress(fromF.Text.Trim()).Address==new MailAddress(destination).Address&&host.Text.Trim()!=""&&user.Text.Trim()!="";};if(d.ShowDialog(this)!=DialogResult.OK)return;
  var next=Logic.Clone(store.Db);next.mail.master=destination;next.mail.from=fromF.Text.Trim();next.mail.host=host.Text.Trim();next.mail.user=user.Text.Trim();next.mail.port=587;
  // The change is detected by comparing the old and new host and user before the new settings are
  // saved.
  bool connectionChanged=m.host!=next.mail.host||m.user!=next.mail.user;store.Save(next);
  // A stored password is deleted before any new one is written. So ticking both remove and save
  // with a new password leaves only the new password stored.
  if((clear.Checked||connectionChanged)&&File.Exists(CredentialPath))File.Delete(CredentialPath);
  if(save.Checked&&!string.IsNullOrEmpty(pass.Text)){var encrypted=ProtectedData.Protect(Encoding.UTF8.GetBytes(pass.Text),null,DataProtectionScope.CurrentUser);File.WriteAllBytes(CredentialPath,encrypted);}
  // The session password is replaced even by an empty field. SendBackup then falls back to the
  // stored credential.
  sessionPassword=pass.Text;LocalAccounts.SaveMail(store.Root,next.mail);}}
 /// <summary>
 /// A one-shot 500 ms timer fires while EditEntry shows its modal form. The timer finds the form by
 /// name, sets a fixed position and size, renders it to a PNG and closes it. Once EditEntry
 /// returns, the main window closes.
 /// </summary>
 public void CaptureEntryDialog(string path){var timer=new Timer{Interval=500};timer.Tick+=delegate{timer.Stop();var form=Application.OpenForms["Položka společného dluhu"];if(form!=null){if(form.WindowState==FormWindowState.Maximized)form.WindowState=FormWindowState.Normal;form.StartPosition=FormStartPosition.Manual;form.Location=new Point(40,30);form.Size=new Size(680,520);Application.DoEvents();using(var bmp=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bmp,new Rectangle(0,0,form.Width,form.Height));bmp.Save(path,System.Drawing.Imaging.ImageFormat.Png);}form.Close();}};timer.Start();EditEntry(null,null,0);this.Close();}
 /// <summary>
 /// Records the debt total and item count, then polls every 250 ms for the entry form. It finds the
 /// name and amount boxes by MaxLength 80 and 24, sets both combos, and presses the button whose
 /// text contains the confirm label. The real add button is clicked after the timer starts, because
 /// the form opens modally.
 /// </summary>
 public void SmokeTest(string report,string screenshot){var pass=new List<string>();long before=Logic.Totals(P)["debt"];int count=P.items.Count;var fill=new Timer{Interval=250};fill.Tick+=delegate{var f=Application.OpenForms["Položka společného dluhu"];if(f==null)return;var fields=Descendants(f).OfType<TextBox>().ToList();var combos=Descendants(f).OfType<ComboBox>().ToList();var buttons=Descendants(f).OfType<Button>();fields.First(x=>x.MaxLength==80).Text="Testovací splátka";fields.First(x=>x.MaxLength==24).Text="1 000";combos.First().SelectedIndex=2;combos.Skip(1).First().SelectedIndex=0;buttons.First(x=>x.Text.Contains("Opravit")).PerformClick();};fill.Start();Descendants(this).OfType<NiceButton>().First(b=>b.Text=="+ Přidat položku").PerformClick();
 // The check expects exactly one new item and a debt total lower by 100000 after typing "1 000".
 if(P.items.Count!=count+1||Logic.Totals(P)["debt"]!=before-100000)throw new Exception("Formulář přidání položky neprošel.");pass.Add("PASS: Skutečné tlačítko Přidat položku otevřelo formulář a uložilo splátku.");
 // Locking must set the flag and disable the add button. The second ToggleLock unlocks again
 // through the PIN confirmation.
 ToggleLock();if(!P.locked||Descendants(this).OfType<NiceButton>().First(b=>b.Text=="+ Přidat položku").Enabled)throw new Exception("Zámek neprošel.");pass.Add("PASS: Zamknutí deaktivovalo přidávání.");ToggleLock();
 // In the non-payments kinds list, index 5 is custom, so fields[1] is the custom name box that the
 // dialog enables.
 var fill2=new Timer{Interval=250};fill2.Tick+=delegate{var f=Application.OpenForms["Upravit panel"];if(f==null)return;var fields=Descendants(f).OfType<TextBox>().ToList();var combos=Descendants(f).OfType<ComboBox>().ToList();fields[0].Text="Vlastní panel";combos[0].SelectedIndex=5;fields[1].Text="Tisk z operačního systému";combos[1].SelectedIndex=0;Descendants(f).OfType<Button>().First(b=>b.Text=="Opravit a pokračovat").PerformClick();};fill2.Start();EditPanel(null);
 // After the panel check, the main window is rendered to the screenshot path, and the PASS lines
 // are written as UTF-8.
 if(P.panels.Last().title!="Vlastní panel")throw new Exception("Přidání panelu neprošlo.");pass.Add("PASS: Formulář uložil vlastní panel s poznámkou.");Application.DoEvents();using(var b=new Bitmap(this.Width,this.Height)){this.DrawToBitmap(b,new Rectangle(0,0,Width,Height));b.Save(screenshot,System.Drawing.Imaging.ImageFormat.Png);}File.WriteAllLines(report,pass,Encoding.UTF8);Close();}
 /// <summary>
 /// Walks the tree depth-first, yielding each parent before its children, root included.
 /// </summary>
 static IEnumerable<Control> Descendants(Control root){yield return root;foreach(Control child in root.Controls)foreach(Control item in Descendants(child))yield return item;}
  void SendBackup(){
   // The sender must match the profile address exactly, as a string. The user falls back to the
   // sender. The gmail host is used only when the stored host is exactly empty. The session
   // password is preferred over the stored one, and host, user and password are all required.
   string password=AskBackupPassword();if(password==null)return;string primary=LocalAccounts.Current==null?store.Db.mail.master:LocalAccounts.Current.email;string sender=string.IsNullOrWhiteSpace(store.Db.mail.from)?primary:store.Db.mail.from;if(sender!=primary)throw new Exception("Odesílací e-mail se musí shodovat s e-mailem profilu: "+primary);string user=string.IsNullOrWhiteSpace(store.Db.mail.user)?sender:store.Db.mail.user;string host=store.Db.mail.host==""&&(sender.EndsWith("@gmail.com",StringComparison.OrdinalIgnoreCase)||sender.EndsWith("@googlemail.com",StringComparison.OrdinalIgnoreCase))?"smtp.gmail.com":store.Db.mail.host;string storedAppPassword=ReadCredential();string appPassword=string.IsNullOrEmpty(sessionPassword)?storedAppPassword:sessionPassword;if(string.IsNullOrWhiteSpace(host)||string.IsNullOrWhiteSpace(user)||string.IsNullOrWhiteSpace(appPassword))throw new Exception("Nejdříve nastavte odesílací e-mail, SMTP server a heslo pro aplikaci. Heslo používané pro přihlášení do Gmailu samostatně nestačí.");
   // The backup file is created before sending and stays on disk even if delivery fails.
   string backupFile=store.Backup(password,"Email");
   MessageBox.Show(this,"Záloha je vytvořena. Teď se odešle na e-mail z nastavení profilu:\r\n\r\n"+sender+"\r\n\r\nProbíhá odesílání. Okno se samo zavře po předání serveru.","Odesílání zálohy");
   // The open forms are copied to a list first, because closing a form changes
   // Application.OpenForms during enumeration.
   foreach(Form open in Application.OpenForms.Cast<Form>().ToList())if(open!=this)open.Close();
   Form progress=new Form{Text="Odesílání zálohy",StartPosition=FormStartPosition.CenterParent,Size=new Size(360,130),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false };progress.Controls.Add(Theme.Label("Probíhá odesílání zálohy přes SMTP...",new Rectangle(18,28,320,40)));
   // Sending starts when the progress dialog is shown. Deliver runs on the thread pool so the
   // dialog stays responsive. The await returns to the UI context, so Save and the message boxes
   // run on the UI thread.
   progress.Shown+=async delegate{
    try{string subject="Záloha Rozpočítáno: "+P.name;await System.Threading.Tasks.Task.Run(()=>Deliver(backupFile,new MailSettings{host=host,port=587,user=user,from=sender,master=primary},appPassword,subject,"V příloze je plná zakódovaná záloha vašich dat."));
    // On success the sender, user, port and send time are saved, but the host is not written back.
    // The password used becomes the session password.
    var updated=Logic.Clone(store.Db);updated.mail.from=sender;updated.mail.user=user;updated.mail.port=587;updated.mail.lastSent=DateTime.Now.ToString("g");store.Save(updated);sessionPassword=appPassword;
    progress.Close();MessageBox.Show(this,"Záloha byla úspěšně předána k odeslání na: "+primary+"\r\n\r\nOdesílací účet: "+sender+"\r\n\r\nV e-mailu bude soubor Email-... (plná šifrovaná záloha). Nejdříve se ale musí objevit ve složce Odeslané v účtu, ze kterého jste je odeslali. SMTP často doručí až o několik minut později, bezpečnostní kontrola může v poště zobrazit Doručená pošta, mail.google.com/mail/u/0/#chats nebo Spam. Vyhledejte také předmět Záloha Rozpočítáno: "+P.name+".","Kontrola pošty");}
    catch(Exception ex){progress.Close();MessageBox.Show(this,ex.Message,"Odeslání se nezdařilo");}
   };progress.ShowDialog(this);progress.Dispose();
  }
 /// <summary>
 /// In invoice mode the hourly fields are not created and the stored rates are kept. The VAT choice
 /// is enabled only for VAT payers; index 1 means 12, otherwise 21. The Validator builds updated as
 /// a side effect, so the value saved is the one checked when OK is pressed. Contacts and invoice
 /// number lists are copied into new lists.
 /// </summary>
 void EditBillingSupplier(){EditBillingSupplier(false);}void EditBillingSupplier(bool forInvoice){using(var d=new EditDialog("Fakturační údaje dodavatele",670)){var b=store.Db.billing;var read=BillingFields(d,b.supplier,"");var account=d.TextField("Český účet nebo IBAN",b.iban);var payer=d.Check("Jsem plátce DPH",b.vatPayer);var rate=d.Choice("Výchozí sazba DPH",new[]{"21 %","12 %"},b.defaultVat==12?1:0);var hourly=forInvoice?null:d.TextField("Výchozí hodinová sazba bez DPH (Kč)",b.defaultHourlyRate==0?"":Logic.DecimalText(b.defaultHourlyRate));var hourlyEur=forInvoice?null:d.TextField("Výchozí hodinová sazba bez DPH (€)",b.defaultHourlyRateEur==0?"":Logic.DecimalText(b.defaultHourlyRateEur));payer.CheckedChanged+=delegate{rate.Enabled=payer.Checked;};rate.Enabled=payer.Checked;BillingSettings updated=null;d.Validator=delegate{var supplier=read();long czk=0,eur=0;if(supplier==null||string.IsNullOrWhiteSpace(account.Text))return false;if(!forInvoice&&((hourly.Text.Trim()!=""&&!Logic.Decimal(hourly.Text,out czk))||(hourlyEur.Text.Trim()!=""&&!Logic.Decimal(hourlyEur.Text,out eur))))return false;updated=new BillingSettings{supplier=supplier,iban=BillingAccount.Normalize(account.Text),vatPayer=payer.Checked,defaultVat=rate.SelectedIndex==1?12:21,defaultHourlyRate=forInvoice?b.defaultHourlyRate:czk,defaultHourlyRateEur=forInvoice?b.defaultHourlyRateEur:eur,contacts=new List<BillingContact>(b.contacts),deletedInvoiceNumbers=new List<string>(b.deletedInvoiceNumbers),releasedInvoiceNumbers=new List<string>(b.releasedInvoiceNumbers)};return true;};d.ProjectDesign(forInvoice?"Fakturační profil":"Nastavení dodavatele",forInvoice?"Doplň údaje dodavatele. Po uložení budeš pokračovat k faktuře.":"Hodinová sazba platí pro zákazníky, kteří používají výchozí nastavení.");if(d.ShowDialog(this)!=DialogResult.OK)return;var update=Logic.Clone(store.Db);update.billing=updated;store.Save(update);if(!forInvoice)RefreshAll();}}
  /// <summary>
  /// Replaces the contact with the same id, or appends it if the id is not yet present.
  /// </summary>
  static void StoreBillingContact(BillingSettings billing,BillingContact contact){int i=billing.contacts.FindIndex(x=>x.id==contact.id);if(i<0)billing.contacts.Add(contact);else billing.contacts[i]=contact;}
 /// <summary>
 /// Due days must be a whole number from 1 to 90. As with the supplier dialog, updated is built
 /// inside the Validator. Delete removes the contact by id.
 /// </summary>
 void EditBillingContact(BillingContact contact,IWin32Window owner){using(var d=new EditDialog("Upravit kontakt",650)){var read=BillingFields(d,contact.party,"");var due=d.TextField("Splatnost ve dnech",contact.dueDays.ToString());BillingContact updated=null;d.Validator=delegate{var party=read();int days;if(party==null||!int.TryParse(due.Text.Trim(),out days)||days<1||days>90)return false;updated=new BillingContact{id=contact.id,party=party,dueDays=days};return true;};d.DeleteButton("Odebrat kontakt");d.ProjectDesign("Údaje odběratele","Tyto údaje můžeš převzít při založení zákazníka.");if(d.ShowDialog(owner)!=DialogResult.OK)return;var update=Logic.Clone(store.Db);if(d.Action=="delete")update.billing.contacts.RemoveAll(x=>x.id==contact.id);else StoreBillingContact(update.billing,updated);store.Save(update);}}
 /// <summary>
 /// An existing name box can be reused instead of creating one. With a contact picker, index 0
 /// means no contact and index n fills the fields from contacts[n-1].
 /// </summary>
 static Func<BillingParty> BillingFields(EditDialog dialog,BillingParty party,string fallbackName,TextBox nameField=null,ComboBox contactPicker=null,BillingContact[] contacts=null,bool addressRequired=false){var name=nameField??dialog.TextField("Fakturační jméno nebo firma",party.name==""?fallbackName:party.name);var address=dialog.TextField(addressRequired?"Fakturační adresa (povinná)":"Adresa",party.address,true);var ico=dialog.TextField("IČO (volitelné)",party.ico);var dic=dialog.TextField("DIČ (volitelné)",party.dic);var email=dialog.TextField("E-mail (volitelný)",party.email);if(nameField==null)name.MaxLength=180;foreach(TextBox f in new[]{address,dic,email})f.MaxLength=180;ico.MaxLength=8;if(contactPicker!=null)contactPicker.SelectedIndexChanged+=delegate{var c=contactPicker.SelectedIndex==0?null:contacts[contactPicker.SelectedIndex-1];if(c!=null){name.Text=c.party.name;address.Text=c.party.address;ico.Text=c.party.ico;dic.Text=c.party.dic;email.Text=c.party.email;}};
 // The returned closure reads the fields again on every call. It returns null unless the name is
 // set, the address is set when required, the IČO is empty or exactly 8 digits, and the DIČ and
 // e-mail are empty or pass their checks.
 return()=>{var value=new BillingParty{name=name.Text.Trim(),address=address.Text.Trim(),ico=ico.Text.Trim(),dic=dic.Text.Trim(),email=email.Text.Trim()};bool ok=value.name!=""&&(!addressRequired||value.address!="")&&(value.ico==""||value.ico.Length==8&&value.ico.All(char.IsDigit))&&(value.dic==""||Logic.ValidDic(value.dic))&&(value.email==""||Logic.ValidEmail(value.email));return ok?value:null;};}
 /// <summary>
 /// Index 0 adds an item to a customer and index 1 makes a one-off invoice. The note text follows
 /// the choice. The choice is read into invoice before the dialog is disposed.
 /// </summary>
 void NewJobOverviewEntry(){bool invoice=false;using(var d=new EditDialog("Nová položka",540)){var choice=d.Choice("Co chceš přidat?",new[]{"Položka k zákazníkovi","Jednorázová faktura"},0);var note=d.Info("");d.SetFieldHeight(note,45);Action update=delegate{bool money=choice.SelectedIndex==1;note.Text=money?"Vystaví se jednorázová faktura bez trvalé položky na kartě zákazníka.":"Vyber existujícího zákazníka nebo založ nového. Poté on, ona i jiný člen týmu uvidí tuto položku na kartě zákazníka.";};choice.SelectedIndexChanged+=delegate{update();};update();((Control)d.AcceptButton).Text="Pokračovat";d.FitContentToScreen();if(d.ShowDialog(this)!=DialogResult.OK)return;invoice=choice.SelectedIndex==1;}
 // The follow-up action runs only after the choice dialog has closed.
 if(invoice)CreateStandaloneInvoice();else OpenJobDirectory(true);}
}
