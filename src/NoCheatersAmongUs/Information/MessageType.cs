namespace NoCheatersAmongUs.Information;

/// <summary>
/// Ops of RPC 250 beside the numbered ones that InformationCompatibility sends.
/// </summary>
internal static class MessageType
{
	internal const byte Hello = 4;
}
