/*
 * Maps a subject string to its own account folder under the root and claims that folder by writing
 * an owner record. It refuses a folder whose recorded owner differs, or one that already holds
 * data with no owner record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarteFen
{
  public static class AccountPaths
  {
    public static string Folder(string root,string subject)
    {
      string hash;
      // The folder name is the lowercase hex SHA-256 of the UTF-8 subject: 64 characters, and the
      // same subject always lands in the same folder.
      using(var sha=SHA256.Create())
        hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(subject))).Replace("-","").ToLowerInvariant();
      return Path.Combine(Path.GetFullPath(root),"Ucty",hash);
    }

    public static string Prepare(string root,string subject)
    {
      var folder=Folder(root,subject);
      Directory.CreateDirectory(folder);
      var owner=Path.Combine(folder,"vlastnik.json");
      if(File.Exists(owner))
      {
        var value=Logic.Json().Deserialize<Dictionary<string,string>>(File.ReadAllText(owner));
        if(value==null || !value.ContainsKey("subject") || value["subject"]!=subject)
          throw new Exception("Nesouhlasí vlastník profilu.");
      }
      else
      {
        if(File.Exists(Path.Combine(folder,"data.json")))
          throw new Exception("Data nemají přiřazený profil.");
        Store.Atomic(owner,Logic.Encode(new Dictionary<string,string>{{"subject",subject}}));
      }
      return folder;
    }
  }
}
