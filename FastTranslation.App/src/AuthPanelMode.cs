namespace FastTranslation.App;

/// <summary>Which form the sign-in panel shows.</summary>
public enum AuthPanelMode
{
    Login,
    Register,
    Reset,
}
