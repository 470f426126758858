namespace Core.Extensions;

public static class Check
{
    public static void NotNullOrWhiteSpace(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{parameterName} must not be null, empty or white space", parameterName);
        }
    }
}
