/*
 * Keeps local profiles in one JSON list under Root and protects each profile's optional four-digit
 * PIN with a salted PBKDF2 digest. A forgotten PIN can be reset with a six-digit code sent by
 * SMTP. Every profile change (failed attempt, block, code, new PIN) goes through Save, which
 * reloads and validates the whole list before replacing the entry. A remembered session stores a
 * DPAPI-protected id and revision, and SetPin bumps the revision, which invalidates it. Root must
 * be set before any path member is used.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GarteFen
{
 public static class LocalAccounts
 {
  public static string Root;
  public static LocalProfile Current;
  public static string FilePath{get{return Path.Combine(Root,"profily.json");}}
  public static ProfileList Load()
  {
   if(!File.Exists(FilePath)) return new ProfileList();
   var list=Logic.Json().Deserialize<ProfileList>(File.ReadAllText(FilePath));
   // A bad id or a duplicate id rejects the whole file rather than dropping entries, and since
   // Save calls Load first, a damaged list is never rewritten.
   if(list==null || list.profiles==null || list.profiles.Any(p=>p==null || !Regex.IsMatch(p.id,"^[a-f0-9]{32}$")) || list.profiles.Select(p=>p.id).Distinct().Count()!=list.profiles.Count)
    throw new Exception("Seznam profilů je poškozený. Původní data zůstávají na disku.");
   return list;
  }
  public static void Save(LocalProfile profile)
  {
   var list=Load();
   var index=list.profiles.FindIndex(p=>p.id==profile.id);
   if(index<0) list.profiles.Add(profile); else list.profiles[index]=profile;
   Store.Atomic(FilePath,Logic.Encode(list));
  }
  public static string Subject(LocalProfile p){return "local:"+p.id;}
  public static string Folder(LocalProfile p){return AccountPaths.Folder(Root,Subject(p));}
  public static string RandomSalt()
  {
   var bytes=new byte[16];
   using(var r=RandomNumberGenerator.Create()) r.GetBytes(bytes);
   return Convert.ToBase64String(bytes);
  }
  public static string Digest(string value,string salt)
  {
   // PBKDF2 with HMAC-SHA256 uses 120000 iterations and gives a 32-byte Base64 result; the salt
   // must be Base64 text, as RandomSalt produces.
   using(var d=new Rfc2898DeriveBytes(value,Convert.FromBase64String(salt),120000,HashAlgorithmName.SHA256))
    return Convert.ToBase64String(d.GetBytes(32));
  }
  static bool Matches(string a,string b)
  {
   var x=Convert.FromBase64String(a); var y=Convert.FromBase64String(b);
   // Every common byte is compared without an early exit, and a length mismatch alone makes diff
   // nonzero.
   int diff=x.Length^y.Length;
   for(int i=0;i<Math.Min(x.Length,y.Length);i++) diff|=x[i]^y[i];
   return diff==0;
  }
  public static bool Future(string text)
  {
   DateTime value;
   // Empty or unparsable text counts as not in the future, so cleared fields such as
   // blockedUntil="" mean no block.
   return DateTime.TryParse(text,null,System.Globalization.DateTimeStyles.RoundtripKind,out value) && value.ToUniversalTime()>DateTime.UtcNow;
  }
  public static void Validate(string name,string email,string pin,bool usePin)
  {
   if(string.IsNullOrWhiteSpace(name) || name.Trim().Length>60) throw new Exception("Vyplň jméno do 60 znaků.");
   try{ if(string.IsNullOrWhiteSpace(email) || new System.Net.Mail.MailAddress(email.Trim()).Address!=email.Trim()) throw new Exception(); }
   catch{ throw new Exception("Vyplň platnou e-mailovou adresu pro zálohy a obnovu PINu."); }
   if(usePin && !Regex.IsMatch(pin??"","^[0-9]{4}$")) throw new Exception("PIN musí obsahovat přesně čtyři číslice.");
  }
  public static void SetPin(LocalProfile p,string pin)
  {
   if(pin!="" && !Regex.IsMatch(pin,"^[0-9]{4}$")) throw new Exception("PIN musí obsahovat přesně čtyři číslice.");
   // An empty pin removes the PIN. Any change also bumps revision, clears failures and the block,
   // and discards a pending reset code.
   p.salt=pin==""?"":RandomSalt(); p.hash=pin==""?"":Digest(pin,p.salt); p.revision++; p.failures=0; p.blockedUntil=""; p.codeHash=""; p.codeSalt=""; p.codeUntil="";
   Save(p);
  }
  public static bool Verify(LocalProfile p,string pin)
  {
   if(Future(p.blockedUntil)) throw new Exception("Po více chybných pokusech počkej minutu.");
   // The block is checked before HasPin, so even a profile without a PIN is refused while blocked.
   if(!p.HasPin) return true;
   bool ok=Regex.IsMatch(pin??"","^[0-9]{4}$") && Matches(p.hash,Digest(pin,p.salt));
   // On the fifth consecutive failure, the counter drops to 0 and blockedUntil becomes now plus
   // one minute.
   if(ok){ p.failures=0; p.blockedUntil=""; } else { p.failures++; if(p.failures>=5){ p.failures=0; p.blockedUntil=DateTime.UtcNow.AddMinutes(1).ToString("o"); } }
   Save(p); return ok;
  }
  public static void Remember(LocalProfile p)
  {
   var local=Encoding.UTF8.GetBytes(Logic.Encode(new LocalSession{id=p.id,revision=p.revision}));
   var bytes=ProtectedData.Protect(local,null,DataProtectionScope.CurrentUser);
   Store.Atomic(Path.Combine(Root,"relace.dat"),Convert.ToBase64String(bytes));
  }
  public static LocalProfile Resume()
  {
   try
   {
    var path=Path.Combine(Root,"relace.dat");
    if(!File.Exists(path)) return null;
    // Any failure, such as data protected under another Windows user, yields null, as does a
    // profile whose revision changed; the caller then falls back to login.
    var bytes=ProtectedData.Unprotect(Convert.FromBase64String(File.ReadAllText(path)),null,DataProtectionScope.CurrentUser);
    var s=Logic.Json().Deserialize<LocalSession>(Encoding.UTF8.GetString(bytes));
    return Load().profiles.FirstOrDefault(p=>p.id==s.id && p.revision==s.revision);
   }catch{return null;}
  }
  public static void Forget(){var p=Path.Combine(Root,"relace.dat"); if(File.Exists(p))File.Delete(p); if(File.Exists(p+".previous"))File.Delete(p+".previous");}
  public static void SaveMail(string root,MailSettings m)
  {
   Store.Atomic(Path.Combine(root,"obnova-email.json"),Logic.Encode(m));
  }
  public static bool RecoveryReady(LocalProfile p)
  {
   try
   {
    var folder=Folder(p);
    var m=Logic.Json().Deserialize<MailSettings>(File.ReadAllText(Path.Combine(folder,"obnova-email.json")));
    // Ready means host, sender and user are set in the profile folder's settings and a nonempty
    // password can be unprotected for this Windows user.
    return m!=null && !string.IsNullOrWhiteSpace(m.host) && !string.IsNullOrWhiteSpace(m.from) && !string.IsNullOrWhiteSpace(m.user) && ReadSecret(folder)!="";
   }catch{return false;}
  }
  static string ReadSecret(string root)
  {
   try
   {
    return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(root,"prihlaseni-windows.dat")),null,DataProtectionScope.CurrentUser));
   }catch{return "";}
  }
  public static string NewCode()
  {
   var b=new byte[4]; uint v;
   // Rejection sampling: 4294000000 is 4294 × 1000000, so keeping only v below it makes v%1000000
   // uniform over 000000–999999.
   using(var r=RandomNumberGenerator.Create()) do{ r.GetBytes(b); v=BitConverter.ToUInt32(b,0);} while(v>=4294000000u);
   return (v%1000000).ToString("D6");
  }
  public static async Task SendCode(LocalProfile p)
  {
   if(!RecoveryReady(p)) throw new Exception("Obnova e-mailem není připravená. V profilu je potřeba nastavit SMTP a uložit heslo na tomto počítači. Na jiném PC je nutné poštovní připojení nastavit znovu.");
   if(Future(p.lastCode)) throw new Exception("Před dalším odesláním počkej jednu minutu.");
   var m=Logic.Json().Deserialize<MailSettings>(File.ReadAllText(Path.Combine(Folder(p),"obnova-email.json")));
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   var secret=ReadSecret(Folder(p));
   var code=NewCode();
   // Only the salted digest of the code is stored. It expires in 10 minutes, lastCode limits
   // resends to one per minute, and it is saved before sending.
   p.codeSalt=RandomSalt(); p.codeHash=Digest(code,p.codeSalt); p.codeUntil=DateTime.UtcNow.AddMinutes(10).ToString("o"); p.lastCode=DateTime.UtcNow.AddMinutes(1).ToString("o"); p.codeAttempts=0;
   Save(p);
   try
   {
    await Task.Run(()=>
    {
     using(var msg=new MailMessage(m.from,p.email))
     {
      msg.Subject="Rozpočítáno · obnova PINu";
      msg.Body="Kód pro nastavení nového PINu: "+code+"\r\n\r\nPlatí 10 minut a lze jej použít jednou. Pokud jsi o obnovu nežádal, zprávu ignoruj.";
      using(var client=new SmtpClient(m.host,587))
      {
       client.EnableSsl=true; client.UseDefaultCredentials=false;
       client.Credentials=new NetworkCredential(m.user,secret);
       client.Timeout=30000;
       client.Send(msg);
      }
     }
    });
   }
   catch
   {
    // Clearing codeHash makes Redeem reject the unsent code, while the one-minute resend wait
    // saved above still applies.
    p.codeHash="";
    Save(p);
    throw new Exception("Poštovní server nepotvrdil odeslání kódu. PIN nebyl změněn. Zkontroluj připojení a nastavení SMTP.");
   }
  }
  public static bool Redeem(LocalProfile p,string code,string pin)
  {
   if(p.codeHash=="" || !Future(p.codeUntil) || p.codeAttempts>=5) throw new Exception("Kód vypršel nebo byl vyčerpán počet pokusů. Vyžádej nový.");
   if(!Regex.IsMatch(pin??"","^[0-9]{4}$")) throw new Exception("Nový PIN musí mít čtyři číslice.");
   // The attempt is counted and saved before the check, so the limit of five holds across
   // failures; success goes through SetPin, which clears the code.
   p.codeAttempts++; Save(p);
   if(!Regex.IsMatch(code??"","^[0-9]{6}$") || !Matches(p.codeHash,Digest(code,p.codeSalt))) return false;
   SetPin(p,pin); return true;
  }
 }
}
