/*
 * Plain data holders for local profiles, a list of them and a session record; the string fields
 * start empty rather than null, and a new profile gets a 32-digit hex GUID as its id.
 */
using System;
using System.Collections.Generic;

namespace GarteFen;

public class LocalProfile
{
    public string cloudId = "";

    public string id = Guid.NewGuid().ToString("N");
    public string name = "";
    public string email = "";
    public string salt = "";
    public string hash = "";
    public string blockedUntil = "";
    public string codeHash = "";
    public string codeSalt = "";
    public string codeUntil = "";
    public string lastCode = "";
    public int revision;
    public int failures;
    public int codeAttempts;

    /// <summary>
    /// True whenever hash holds any non-empty value.
    /// </summary>
    public bool HasPin => hash != "";
    public override string ToString() => name + " · " + email;
}

public class ProfileList
{
    public List<LocalProfile> profiles = [];
}

public class LocalSession
{
    public string cloudId = "";
    public string id = "";
    public int revision;
}
