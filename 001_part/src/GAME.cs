/*
 * Data shapes for a sign-in reply and its user, for a detected game process, and an exception that
 * carries a numeric status alongside its message.
 */
using System;

public class AuthUser { public string id { get; set; } public string username { get; set; } public string role { get; set; } public string notice { get; set; } }
public class AuthReply { public string token { get; set; } public AuthUser user { get; set; } public string code { get; set; } }
/// <summary>
/// GameDiscovery.Read fills this: id joins the process id and its UTC creation ticks with a hyphen,
/// and minecraft is always true there.
/// </summary>
public class GameWindow { public string id { get; set; } public int pid { get; set; } public string title { get; set; } public string version { get; set; } public string directory { get; set; } public string account { get; set; } public bool minecraft { get; set; } }
public class AuthFailure : Exception {
    public int Status { get; private set; }
    public AuthFailure(int status, string message) : base(message) { Status = status; }
}
