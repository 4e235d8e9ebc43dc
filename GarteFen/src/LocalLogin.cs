/*
 * Lets the user open a local profile (one with no cloud id) after a PIN check, sign in or register
 * a cloud account by e-mail, reset a forgotten PIN with an e-mailed code, or restore projects from
 * a backup file into a new profile. The constructor builds a fixed-size, single-column table of
 * absolute-height rows, and AddCloudActions then inserts the e-mail sign-in button and moves the
 * message label one row down. Each path that opens a profile applies the remember checkbox, sets
 * SelectedProfile and closes with DialogResult.OK. The working flag stops the async operations
 * from running twice and cancels closing while one is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace GarteFen {
    /// Local account selection and creation.
    public class LocalLogin : Form {
        /// <summary>
        /// Filled by Reload, and only with profiles whose cloudId is empty; profiles linked to a
        /// cloud account are reached through OpenCloudAccount instead.
        /// </summary>
        RoundedCombo profiles;
        TextBox pin;
        CheckBox remember;
        Label message;
        /// <summary>
        /// True while an async account or recovery operation runs; it blocks re-entry and makes
        /// FormClosing cancel.
        /// </summary>
        NiceButton enter, forgot, create; bool working;
        /// <summary>
        /// Assigned only immediately before the form closes with DialogResult.OK.
        /// </summary>
        public LocalProfile SelectedProfile;

        /// <summary>
        /// The constructor puts the message label in row 9. This turns row 9 into a 44 px button
        /// row, appends a 65 px row 10 and moves the label there, so it must run after the label
        /// has been added.
        /// </summary>
        void AddCloudActions(TableLayoutPanel table) {
            var account = new NiceButton{Text="Přihlásit se e-mailem",Dock=DockStyle.Fill};
            account.Click += (s,e)=>OpenCloudAccount(false);
            table.RowStyles[9].Height=44;
            table.Controls.Add(account,0,9);
            table.RowCount=11;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute,65));
            table.SetRow(message,10);
        }
        /// <summary>
        /// Returns the login once the e-mail is confirmed, or null if the user closes the dialog,
        /// polling runs out or an error occurs. It polls first after 5 s and then every 45 s, for
        /// at most 12 attempts: 5 + 11 × 45 = 500 s before the dialog closes itself.
        /// </summary>
        MainWindow.SyncLogin WaitForConfirmation(string email, string password) {
            var dialog = new Form { Text = "Potvrzení e-mailu", ClientSize = new Size(460, 150), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, Padding = new Padding(20) };
            try {
                var close = new NiceButton { Text="Zavřít", Dock=DockStyle.Bottom, Height=36, DialogResult=DialogResult.Cancel };
                dialog.CancelButton = close;
                dialog.Controls.Add(new Label { Dock=DockStyle.Fill, Text="Otevři potvrzovací odkaz v e-mailu. Rozpočítáno se pak otevře samo." });
                dialog.Controls.Add(close);
                // FormClosed sets closed, and the code checks it after every await. This keeps a
                // late login from being stored, or Close from being called, once the dialog is
                // gone.
                MainWindow.SyncLogin result = null; bool closed = false;
                dialog.FormClosed += (sender, args)=>closed=true;
                // SyncEmailPendingException means the e-mail is not yet confirmed and the loop
                // continues. Any other exception is shown in a message box and closes the dialog,
                // leaving result null.
                dialog.Shown += async (sender, args)=>{ try { for (int attempt=0; attempt<12 && !closed; attempt++) {
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(attempt==0?5:45));
                    if (closed) return;
                    try { var login = await MainWindow.AccountAsync("login", email, password, ""); if (!closed) { result=login; dialog.Close(); } return; }
                    catch (MainWindow.SyncEmailPendingException) { }
                } if (!closed) dialog.Close(); }
                catch (Exception error) { if (closed) return; MessageBox.Show(dialog, error.Message, "Potvrzení e-mailu"); dialog.Close(); } };
                // ShowDialog blocks here while the Shown handler's awaits keep running on the UI
                // thread's message loop. The result is read after the dialog closes, and finally
                // disposes it.
                Theme.Apply(dialog); dialog.ShowDialog(this); return result;
            } finally { dialog.Dispose(); }
        }
        /// <summary>
        /// With create set, it registers, then waits for e-mail confirmation; otherwise it logs in
        /// directly. When signing in, the validator passes the fixed name "Účet" and no PIN, so
        /// only the e-mail is checked, plus the 9-character password minimum.
        /// </summary>
        async void OpenCloudAccount(bool create) {
            // Stops a second click from starting another run while one is in progress.
            if (working) return; string name="", email="", password="";
            using (var d=new EditDialog(create?"Registrace Rozpočítána":"Přihlášení do Rozpočítána",540)){
                TextBox nameField=create?d.TextField("Tvoje jméno",""):null;
                var address=d.TextField("E-mail",""); var secret=d.TextField("Heslo (alespoň 9 znaků)","",false,true);
                d.Validator=()=>{LocalAccounts.Validate(create?nameField.Text:"Účet",address.Text,"",false);if(secret.Text.Length<9)throw new ArgumentException("Heslo musí mít alespoň 9 znaků.");return true;};
                if (d.ShowDialog(this)!=DialogResult.OK) return;
                if(create)name=nameField.Text.Trim();
                email=address.Text.Trim(); password=secret.Text;
            }
            // Disables the whole form during the network calls. finally re-enables it unless a
            // successful Close has already disposed it.
            working=true; Enabled=false;
            try { MainWindow.SyncLogin login;
                  if(create){ await MainWindow.AccountAsync("register",email,password,name); login = WaitForConfirmation(email, password); if(login==null)return; }
                  else login = await MainWindow.AccountAsync("login",email,password,"");
                  // The first 32 characters of the credential act as the cloud account id. An
                  // existing profile with that cloudId is reused; otherwise a new one is saved,
                  // named after the login name, or after the e-mail if the name is blank.
                  var accountId=login.credential.Substring(0,32); var profile=LocalAccounts.Load().profiles.FirstOrDefault(p=>p.cloudId==accountId);
                  if(profile==null){profile=new LocalProfile{cloudId=accountId,email=login.email,name=string.IsNullOrWhiteSpace(login.name)?login.email:login.name};LocalAccounts.Save(profile);}
                  string root=AccountPaths.Prepare(LocalAccounts.Root,LocalAccounts.Subject(profile));
                  // If ChooseInitialSync returns false, the form stays open. working is cleared
                  // before Close because FormClosing would otherwise cancel the close.
                  if(!MainWindow.ChooseInitialSync(this,root))return; MainWindow.SaveSyncLogin(root,login); if(remember.Checked) LocalAccounts.Remember(profile); else LocalAccounts.Forget();working=false; SelectedProfile=profile;DialogResult=DialogResult.OK;Close(); }
            catch (Exception error) { MessageBox.Show(this,error.Message,"Účet Rozpočítána"); }
            finally { working=false; if(!IsDisposed)Enabled=true; }
        }
        public LocalLogin() {
            Text="Rozpočítáno · tvůj profil"; Icon=BrandIcon.Create(); ClientSize=new Size(660,730);
            // Setting MinimumSize and MaximumSize to the current size makes the window
            // non-resizable.
            MinimumSize=Size; MaximumSize=Size; StartPosition=FormStartPosition.CenterScreen;
            BackColor=Color.FromArgb(247,249,253); Font=new Font("Segoe UI",10);
            Padding=new Padding(28);
            var card=new RoundPanel{Dock=DockStyle.Fill,Padding=new Padding(28)}; Controls.Add(card);
            var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=10};
            // Row order: wordmark, hint, profile, PIN, remember, open, register, forgot PIN,
            // restore, message.
            int[] rows={58,38,64,64,36,44,44,44,44,65}; foreach(int h in rows)table.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            card.Controls.Add(table);
            table.Controls.Add(new BrandWordmark{Dock=DockStyle.Fill}, 0,0);
            table.Controls.Add(new Label { Text="Vyber svůj profil nebo si vytvoř nový.", ForeColor=Color.FromArgb(108,122,145), Dock=DockStyle.Fill },0,1);
            profiles=new RoundedCombo{Dock=DockStyle.Fill}; table.Controls.Add(Field("Profil",profiles),0,2);
            pin=new TextBox{UseSystemPasswordChar=true,MaxLength=4,BorderStyle=BorderStyle.None}; table.Controls.Add(Field("Čtyřmístný PIN (pokud je zapnutý)",pin),0,3);
            remember=new CheckBox{Text="Zůstat přihlášený až do odhlášení",Checked=true,Dock=DockStyle.Fill}; table.Controls.Add(remember,0,4);
            // Safe shows any exception thrown by EnterProfile in the message label instead of
            // letting it escape the click handler.
            enter=new NiceButton{Text="Otevřít profil",Primary=true,Dock=DockStyle.Fill}; enter.Click+=(s,e)=>Safe(EnterProfile); table.Controls.Add(enter,0,5);
            create=new NiceButton{Text="+ Registrovat se",Dock=DockStyle.Fill}; create.Click+=(s,e)=>OpenCloudAccount(true); table.Controls.Add(create,0,6);
            forgot=new NiceButton{Text="Zapomenutý PIN · obnova e-mailem",Dock=DockStyle.Fill}; forgot.Click+=(s,e)=>Recover(); table.Controls.Add(forgot,0,7);
            message=new Label{Text="",ForeColor=Color.FromArgb(108,122,145),Dock=DockStyle.Fill,Padding=new Padding(0,10,0,0)};
            var restore=new NiceButton{Text="Obnovit ze zálohy",Dock=DockStyle.Fill}; restore.Click+=(s,e)=>Safe(RestoreFromBackup); table.Controls.Add(restore,0,8); table.Controls.Add(message,0,9);
            // The PIN box and the recovery button are enabled only for a profile that has a PIN.
            // The PIN text is cleared on every selection change so it never carries over to
            // another profile.
            profiles.SelectedIndexChanged+=(s,e)=>{var p=profiles.SelectedItem as LocalProfile;pin.Enabled=p!=null&&p.HasPin;pin.Text="";forgot.Enabled=pin.Enabled;
                message.Text=p==null?"Jméno a e-mail jsou povinné. PIN je volitelný.":p.HasPin?"Zadej svůj čtyřmístný PIN.":"Tento profil nepoužívá PIN.";};
            AddCloudActions(table); Theme.AddStartupSwitch(this,table);
            // Reload(null) selects the first profile. AcceptButton makes the Enter key open the
            // selected profile.
            Reload(null); AcceptButton=enter; FormClosing+=(s,e)=>{if(working)e.Cancel=true;};
        }
        static Control Field(string label, Control input) {
            var panel=new Panel { Dock=DockStyle.Fill };
            var l=new Label { Text=label, ForeColor=Color.FromArgb(108,122,145), Dock=DockStyle.Top, Height=19, Font=new Font("Segoe UI", 9) };
            // RoundedCombo is added as it is, and any other input is wrapped in a FieldFrame.
            var c = input is RoundedCombo ? input : new FieldFrame(input); c.Dock=DockStyle.Fill; panel.Controls.Add(c); panel.Controls.Add(l); return panel;
        }
        /// <summary>
        /// Catches only exceptions thrown before the action returns, and shows their message in the
        /// label.
        /// </summary>
        void Safe(System.Action action){try{action();}catch(Exception ex){message.Text=ex.Message;}}
        /// <summary>
        /// Keeps the profile with the given id selected, and falls back to the first one. For
        /// example, an unknown or null id gives FindIndex -1, and Math.Max turns that into index 0.
        /// An empty list gives -1.
        /// </summary>
        void Reload(string id) {
            profiles.Items.Clear();
            foreach(var p in LocalAccounts.Load().profiles.Where(p=>string.IsNullOrEmpty(p.cloudId)))profiles.Items.Add(p);
            profiles.SelectedIndex=profiles.Items.Count==0?-1:Math.Max(0,profiles.Items.Cast<LocalProfile>().ToList().FindIndex(p=>p.id==id));
            // With no profiles there is nothing to open, so the open, PIN and recovery controls
            // are disabled explicitly.
            enter.Enabled=profiles.Items.Count>0; if(profiles.Items.Count==0){pin.Enabled=false;forgot.Enabled=false;}
            if(profiles.Items.Count==0)message.Text="Začni novým profilem, nebo obnov projekty ze zálohy.";
        }
        void EnterProfile() {
            var p=profiles.SelectedItem as LocalProfile; if(p==null)return;
            // On a wrong PIN the form stays open and the field is cleared for another try.
            if(!LocalAccounts.Verify(p,pin.Text)){message.Text="Nesprávný PIN.";pin.Clear();return;}
            Finish(p);
        }
        void Finish(LocalProfile p){
            // Remember keeps the profile for the next start; Forget drops any remembered one.
            if(remember.Checked) LocalAccounts.Remember(p); else LocalAccounts.Forget();
            SelectedProfile=p;DialogResult=DialogResult.OK;Close();
        }
        /// <summary>
        /// With a restored backup, the dialog is pre-filled with the backup's profile name and
        /// master e-mail, and the backup's projects go into the new profile's store.
        /// </summary>
        void CreateProfile(Database restored=null) {
            using (var d=new EditDialog(restored==null?"Nový profil":"Obnovit profil ze zálohy",540)){
                TextBox name=d.TextField("Tvoje jméno",restored==null?"":restored.profileName,false,false),
                    email=d.TextField("E-mail pro zálohy a obnovu PINu (povinný)",restored==null?"":restored.mail.master,false,false);
                var use=d.Check("Používat čtyřmístný PIN",false);
                // The PIN fields stay disabled until the checkbox is ticked; the handler below
                // toggles both fields together.
                var value=d.TextField("PIN (pokud je zapnutý)","",false,true);value.MaxLength=4;value.Enabled=false;
                var repeat=d.TextField("PIN znovu","",false,true);repeat.MaxLength=4;repeat.Enabled=false;
                use.CheckedChanged+=(s,e)=>{value.Enabled=repeat.Enabled=use.Checked;};
                d.Info(restored==null?"Profil je místní. Odesílání záloh a obnovy PINu nastavíš později v profilu.":"Obnoví se "+restored.projects.Count+" projektů. Potvrď jméno a e-mail a případně nastav nový PIN. Poštovní připojení nastavíš později v profilu.");
                // The two PIN entries must match only when a PIN is in use.
                d.Validator=()=>{LocalAccounts.Validate(name.Text,email.Text,value.Text,use.Checked);if(use.Checked&&value.Text!=repeat.Text)throw new Exception("PINy se neshodují.");return true;};
                if(d.ShowDialog(this)!=DialogResult.OK)return;
                var p=new LocalProfile{name=name.Text.Trim(),email=email.Text.Trim()};
                // An empty string is passed when no PIN is wanted.
                LocalAccounts.SetPin(p,use.Checked?value.Text:"");
                // The clone receives the confirmed name and e-mail, so the unpacked backup object
                // itself is not modified.
                if(restored!=null){var copy=Logic.Clone(restored);copy.profileName=p.name;copy.mail.master=p.email;
                    using(var store=new Store(AccountPaths.Prepare(LocalAccounts.Root,LocalAccounts.Subject(p)),LocalAccounts.Subject(p),p.name))store.Restore(copy,true);}
                Reload(p.id);Finish(p);
            }
        }
        void RestoreFromBackup(){
            if(working)return;
            using(var picker=new OpenFileDialog{Title="Vyber zálohu staženou z e-mailu",Filter="Záloha Rozpočítáno|*.dumbackup;*.json"}){
                if(picker.ShowDialog(this)!=DialogResult.OK)return;
                // Refuses files larger than 64 × 1024 × 1024 = 67,108,864 bytes before reading
                // them. The exception reaches the label through Safe.
                var info=new FileInfo(picker.FileName);if(info.Length>64L*1024*1024)throw new Exception("Soubor zálohy je příliš velký.");
                var raw=File.ReadAllText(picker.FileName,Encoding.UTF8);
                // Only the top-level format field is inspected. A password is asked for only when
                // it equals "GarteFenEncrypted"; otherwise Unpack gets an empty password.
                string password="";var head=Logic.Json().Deserialize<Dictionary<string,object>>(raw);
                if(head!=null&&head.ContainsKey("format")&&Convert.ToString(head["format"])=="GarteFenEncrypted"){
                    // Cancelling the password dialog ends the restore without creating a profile.
                    using(var d=new EditDialog("Heslo zálohy",540)){d.Height=260;var secret=d.TextField("Heslo zálohy","",false,true);if(d.ShowDialog(this)!=DialogResult.OK)return;password=secret.Text;}}
                var restored=BackupCodec.Unpack(raw,password);CreateProfile(restored);
            }
        }
        async void Recover(){
            // Works only for a selected profile that has a PIN. The controls that could start
            // another action are disabled while the code is sent.
            var p=profiles.SelectedItem as LocalProfile;if(working||p==null||!p.HasPin)return;working=true;enter.Enabled=create.Enabled=forgot.Enabled=profiles.Enabled=false;
            try{message.Text="Odesílám obnovovací kód na "+p.email+"…";await LocalAccounts.SendCode(p);
               using(var d=new EditDialog("Obnova PINu",540)){
                    var code=d.TextField("Šestimístný kód z e-mailu","");code.MaxLength=6;
                    var fresh=d.TextField("Nový čtyřmístný PIN","",false,true);fresh.MaxLength=4;
                    var again=d.TextField("Nový PIN znovu","",false,true);again.MaxLength=4;
                    d.Info("Kód byl předán poštovnímu serveru. Platí 10 minut, nejvýše 5 pokusů.");
                    // The PINs are compared first, so Redeem is called only with a matching new
                    // PIN. The code is trimmed before it is redeemed.
                    d.Validator=()=>{if(fresh.Text!=again.Text)throw new Exception("PINy se neshodují.");if(!LocalAccounts.Redeem(p,code.Text.Trim(),fresh.Text))throw new Exception("Nesprávný obnovovací kód.");return true;};
                    if(d.ShowDialog(this)==DialogResult.OK){message.Text="PIN byl změněn. Přihlas se novým PINem.";pin.Clear();}
               }
            }catch(Exception ex){message.Text=ex.Message;}
            finally{working=false;enter.Enabled=create.Enabled=forgot.Enabled=profiles.Enabled=true;}
        }
    }
}
