/*
 * Synchronizes the local project database with a remote account through SyncClient, using a
 * three-way exchange against a baseline stored per credential and encrypted with DPAPI for the
 * current Windows user. Manual sync, sync-and-close, timer ticks and backup import all go through
 * RunSync. RunSync uses the shared busy flag to refuse a run while another is in progress, and it
 * disables the form's enabled controls until it finishes. It works on clones of store.Db and
 * writes the merged data, changed vault files and the new baseline only after the server returns
 * data without conflicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarteFen
{
    public partial class MainWindow : Form
    {
        private async void Synchronize(bool automatic)
        {
            // Only a successful manual run shows the confirmation; automatic runs stay silent.
            bool synced = await RunSync(automatic, false); if(synced&&!automatic) MessageBox.Show(this,"Projekty jsou synchronizované.","Synchronizace");
        }

        private async void SyncAndClose()
        {
            // Yielding lets the calling event handler finish before syncing starts, and the form
            // may be disposed by the time execution resumes.
            await Task.Yield();
            if(IsDisposed) return;
            bool synced=await RunSync(false,true);
            // When sync failed, any answer other than Yes cancels closing and leaves the form
            // open.
            if(!synced&&MessageBox.Show(this,"Synchronizace se nedokončila. Zavřít aplikaci s daty uloženými v tomto počítači?","Synchronizace",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
            // The flag is raised only for the duration of Close() and reset in finally, so a later
            // close is not treated as coming from here.
            closeAfterSync=true;
            try{Close();}
            finally{closeAfterSync=false;}
        }

        /// <summary>
        /// Returns true only when the exchange succeeded and local state was written. It returns
        /// false when busy, disabled, any project is locked, the login is missing or unreadable,
        /// conflicts arise, or an exception occurs. Most error dialogs are suppressed for automatic
        /// runs.
        /// </summary>
        private async Task<bool> RunSync(bool automatic,bool showProgress=false)
        {
            if(busy||!SyncEnabled) return false;
            if(store.Db.projects.Any(project=>project.locked)){ if(automatic)return false; MessageBox.Show(this,"Před synchronizací odemkni projekty."); return false; }
            string path=SyncLoginPath;
            SyncLogin login;
            try
            {
                if(File.Exists(path))
                {
                    // The login file is Base64 of DPAPI-protected UTF-8 JSON, and any read, decode
                    // or parse failure falls into the catch below.
                    byte[] secret=ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(path)),null,DataProtectionScope.CurrentUser);
                    login=Logic.Json().Deserialize<SyncLogin>(Encoding.UTF8.GetString(secret));
                }
                else { MessageBox.Show(this,"Pro synchronizaci se přihlas na úvodní obrazovce.","Synchronizace"); return false; }
            }
            catch(Exception ex)
            {
                if(!automatic) MessageBox.Show(this,ex.Message,"Přihlášení k synchronizaci");
                return false;
            }
            // Snapshots only the top-level controls that are currently enabled, so finally
            // re-enables these and leaves already disabled ones disabled.
            Control[] locked = Controls.Cast<Control>().Where(control=>control.Enabled).ToArray();
            busy=true;
            syncRunning=true;
            try
            {
                foreach(var control in locked) control.Enabled=false;
                StartSyncIndicator();if(showProgress) ShowSyncProgress();
                // Yields so the UI can repaint the disabled controls and the indicator before the
                // network work begins.
                await Task.Yield();
                // The baseline file name uses the first 32 characters of the credential, and a
                // shorter credential throws here and is reported by the general catch.
                string baselinePath=Path.Combine(store.Root,"sync-"+login.credential.Substring(0,32)+".dat");
                using(SyncClient client=new SyncClient(new Uri(SyncEndpoint),login.credential,login.password))
                {
                    Database baseline=null;
                    // A missing baseline file marks this device's first sync, and null is passed
                    // to Exchange.
                    if(File.Exists(baselinePath))
                    {
                        byte[] bytes=ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(baselinePath)),null,DataProtectionScope.CurrentUser);
                        baseline=Logic.Json().Deserialize<Database>(Encoding.UTF8.GetString(bytes));
                    }
                    // Works on clones so store.Db stays untouched unless the merge succeeds. The
                    // outgoing copy additionally carries the vault ciphertexts.
                    Database local=Logic.Clone(store.Db);
                    Database outgoing=Logic.Clone(local);
                    // On this device's first sync an untouched placeholder is left out, so the
                    // account's projects replace it rather than sit beside it.
                    if(baseline==null&&Logic.Placeholder(outgoing)) outgoing.projects.Clear();
                    // Ciphertexts are taken from disk, keyed by project id, and vault projects
                    // without a file are skipped.
                    outgoing.encryptedVaults=new Dictionary<string,string>();
                    foreach(var project in outgoing.projects.Where(project=>project.vault))
                    {
                        string vaultFile=VaultPath(project);
                        if(File.Exists(vaultFile)) outgoing.encryptedVaults.Add(project.id,File.ReadAllText(vaultFile));
                    }
                    SyncMergeResult result=await client.Exchange(baseline,outgoing);
                    // Null Data signals conflicts; store.Db is untouched and at most 8 conflict
                    // lines are shown.
                    if(result.Data==null)
                    {
                        HideSyncProgress();
                        MessageBox.Show(this,"Změny vyžadují kontrolu. Místní data zůstala uložená.\r\n\r\n"+string.Join("\r\n",result.Conflicts.Take(8)),"Konflikt synchronizace");
                        return false;
                    }
                    Database merged=result.Data;
                    // The baseline is encoded before the vault ciphertexts are stripped and before
                    // the device-local fields are overridden, so it records the server result as
                    // returned; it is written only at the end.
                    byte[] baselinePayload=ProtectedData.Protect(Encoding.UTF8.GetBytes(Logic.Encode(merged)),null,DataProtectionScope.CurrentUser);
                    bool vaultReplaced=false;
                    foreach(var project in merged.projects.Where(project=>project.vault))
                    {
                        string encrypted;
                        if(!merged.encryptedVaults.TryGetValue(project.id,out encrypted)) continue;
                        string file=VaultPath(project);
                        // An identical vault file is skipped; otherwise the open vault is released
                        // before its file is overwritten.
                        if(File.Exists(file)&&File.ReadAllText(file)==encrypted) continue;
                        ReleaseVault();vaultReplaced=true;
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        Store.Atomic(file,encrypted);
                    }
                    // Clearing the ciphertexts keeps them out of the saved database.
                    merged.encryptedVaults=null;
                    foreach(var project in merged.projects) project.locked=false;
                    // Keeps the local selection if that project still exists after the merge; if
                    // it was removed remotely, the merged selection is used.
                    merged.selected=merged.projects.Any(project=>project.id==local.selected)?local.selected:merged.selected;
                    // Profile and preference fields are device-local and always come from the
                    // local copy.
                    merged.ownerSubject=local.ownerSubject;merged.profileName=local.profileName;merged.mail=local.mail;merged.auto=local.auto;merged.history=local.history;
                    // Saves only when the encodings differ, after a backup; undo is cleared
                    // because its entries describe the pre-merge state.
                    if(Logic.Encode(local)!=Logic.Encode(merged))
                    {
                        store.Backup("","Pred-synchronizaci");store.Save(merged);undo.Clear();RefreshAll();
                    }
                    // A replaced vault file alone still needs the page rebuilt, because the released vault disposed it.
                    else if(vaultReplaced) RefreshAll();
                    // Written last, so any earlier failure leaves the previous baseline for the
                    // next exchange.
                    Store.Atomic(baselinePath,Convert.ToBase64String(baselinePayload));
                }
                return true;
            }
            catch(UnauthorizedAccessException ex)
            {
                // The message tells the user to sign out and sign in again.
                HideSyncProgress();if(!automatic) MessageBox.Show(this,ex.Message+" Odhlas se v profilu a přihlas se znovu.","Synchronizace");
                return false;
            }
            catch(Exception ex)
            {
                HideSyncProgress();if(!automatic) MessageBox.Show(this,ex.Message,"Synchronizace",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                HideSyncProgress();
                StopSyncIndicator();
                // Controls disposed during the sync are skipped.
                foreach(var control in locked) if(!control.IsDisposed) control.Enabled=true;
                busy=false;
                syncRunning=false;
            }
        }

        /// <summary>
        /// The async void wrapper catches exceptions so that failures appear as a dialog instead of
        /// escaping the event loop.
        /// </summary>
        private async void ImportBackupIntoSyncProfile(Database backup)
        {
            try
            {
                await ImportBackupIntoSyncProfileAsync(backup);
            }
            catch(Exception ex)
            {
                MessageBox.Show(this,ex.Message,"Přenos zálohy",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
        }

        private async Task ImportBackupIntoSyncProfileAsync(Database backup)
        {
            // Merges the backup into the current database in memory, and a null result stops the
            // import before anything is saved.
            SyncMergeResult result=MergeImportedBackup(store.Db,backup);
            if(result.Data==null)
            {
                MessageBox.Show(this,"Záloha obsahuje rozdílné verze existujících dat. Import byl zastaven.\r\n\r\n"+string.Join("\r\n",result.Conflicts.Take(8)),"Přenos zálohy");
                return;
            }
            // Vault projects are excluded from the list and count because the vault is restored
            // from its own file. For example, 15 projects list 12 names plus "… a dalších 3".
            var received=backup.projects.Where(project=>!project.vault).ToList();
            string projects=string.Join("\r\n",received.Take(12).Select(project=>"• "+project.name));
            if(received.Count>12) projects+="\r\n… a dalších "+(received.Count-12);
            // The default button is No, so pressing Enter does not import.
            if(MessageBox.Show(this,"Přidat obsah zálohy do účtu?\r\n\r\n"+projects+"\r\n\r\nProjekty v záloze: "+received.Count+" · Vystavené faktury: "+JobInvoice.All(backup).Count()+"\r\nPřed přenosem se vytvoří místní záloha. Trezor obnovíš ze souboru .rdvault.","Přenos zálohy do účtu",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
            store.Backup("","Pred-importem-do-uctu");
            store.Save(result.Data);
            undo.Clear();
            RefreshAll();
            if(!SyncEnabled)
            {
                MessageBox.Show(this,"Záloha byla přidána na tento počítač. Synchronizaci můžeš zapnout v profilu.","Přenos zálohy");
                return;
            }
            // Pushes the imported data with progress shown, and the disposal check guards against
            // the form closing during the await.
            bool synced=await RunSync(false,true);
            if(!IsDisposed) MessageBox.Show(this,synced?"Záloha byla přidána do účtu.":"Záloha byla přidána místně. Až bude připojení dostupné, použij Synchronizace.", "Přenos zálohy do účtu");
        }

        private async void SyncTimer_Tick(object sender, EventArgs args)
        {
            // Runs only when automatic sync is enabled, and a tick that arrives during a running
            // sync returns immediately through the busy check.
            if(syncPreferences.automatic) await RunSync(true,true);
        }
    }
}
