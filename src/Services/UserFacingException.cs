namespace FreeAutoClicker.App.Services;

/// <summary>
/// Carries a LocalizationService key instead of text, so the message is formatted in the
/// language chosen when it is shown.
/// </summary>
public sealed class UserFacingException : Exception
{
    public UserFacingException(string resourceKey, params object[] values)
        : base(resourceKey)
    {
        ResourceKey = resourceKey;
        Values = values;
    }

    public string ResourceKey { get; }

    public object[] Values { get; }
}
