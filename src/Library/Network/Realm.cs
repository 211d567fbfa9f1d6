/*
 * Request and result records for realm-level account actions, login and realm choice. A login
 * result lists realms and a Session string, RealmChoiceRequest carries a session and a realm, and
 * an admission returns a host, port and ticket or an Error. None of them derive from Packet, so
 * PacketSerializer cannot read them.
 */
namespace Library.Network;

public class RealmAccountRequest
{
    public string Action { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string NewPassword { get; set; }
    public string Token { get; set; }
}

public class RealmAccountResult
{
    public bool Success { get; set; }
    public string Next { get; set; }
    public string Message { get; set; }
}

public class RealmLoginRequest
{
    public string Email { get; set; }
    public string Password { get; set; }
}

public class RealmLoginResult
{
    public string Error { get; set; }
    public List<RealmListing> Realms { get; set; }
    public string Session { get; set; }
}

public class RealmListing
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool Online { get; set; }
    public bool Seasonal { get; set; }
}

public class RealmChoiceRequest
{
    public string Session { get; set; }
    public string Realm { get; set; }
}

public class RealmAdmission
{
    public string Error { get; set; }
    public bool Seasonal { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
    public string Ticket { get; set; }
}
