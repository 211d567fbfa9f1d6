namespace Server;

static class SignIn { public static void Start(string prefix) { } }
