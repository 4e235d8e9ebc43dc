/*
 * Runs the login-and-session loop. It sets the data root beside the executable and holds an
 * exclusive lock file for the whole run, so a second instance fails to open it. It then resumes or
 * asks for a profile, opens its store and shows the main window until the user stops asking to
 * return to login.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace GarteFen
{
  public static class ProductionProgram
  {
    public static int Run()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      LocalAccounts.Root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Data");
      Directory.CreateDirectory(LocalAccounts.Root);
      Theme.Load(LocalAccounts.Root);
      using(var singleInstanceLock=new FileStream(Path.Combine(LocalAccounts.Root,"profily.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
      {
        while(true)
        {
          var profile=LocalAccounts.Resume();
          if(profile==null)
          {
            using(var login=new LocalLogin())
            {
              if(login.ShowDialog()!=DialogResult.OK) return 0;
              profile=login.SelectedProfile;
            }
          }
          LocalAccounts.Current=profile;
          var root=AccountPaths.Prepare(LocalAccounts.Root,LocalAccounts.Subject(profile));
          bool again;
          using(var db=new Store(root,LocalAccounts.Subject(profile),profile.name))
          {
            // The current profile name and e-mail are copied into a clone of the stored data and
            // saved before the window opens.
            var data=Logic.Clone(db.Db);
            data.profileName=profile.name;
            data.mail.master=profile.email;
            db.Save(data);
            using(var main=new MainWindow(db))
            {
              main.EnableStartupSync();
              Application.Run(main);
              again=main.ReturnToLogin;
            }
          }
          LocalAccounts.Current=null;
          if(!again) return 0;
        }
      }
    }
  }
}
