/*
 * Carries a Bitrix API error code with both a technical message and a separate human-readable
 * message for display.
 */
namespace FENVIVEX.BitrixDataSync;

public sealed class BitrixApiException(string code, string description, string humanMessage)
    : Exception($"Bitrix API ошибка [{code}]: {description}")
{
    public string Code { get; } = code;
    public string TechnicalMessage { get; } = $"Bitrix API ошибка [{code}]: {description}";
    public string HumanMessage { get; } = humanMessage;

    /// <summary>
    /// Any other exception type falls back to its plain Message.
    /// </summary>
    public static string Describe(Exception ex)
        => ex is BitrixApiException api ? api.HumanMessage : ex.Message;
}
