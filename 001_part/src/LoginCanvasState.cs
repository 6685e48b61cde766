/// <summary>
/// Enumerates the login canvas screens: main, login, create, forgot password, forgot username.
/// </summary>
public enum LoginCanvasState
{
    Main,
    Login,
    Create,
    ForgotPassword,
    ForgotUsername
}
