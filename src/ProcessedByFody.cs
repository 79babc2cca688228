/// <summary>
/// Holds the version strings of the Fody weaver and its Costura add-in as constants.
/// </summary>
class ProcessedByFody
{
    internal const string FodyVersion = "6.0.0.0";
    internal const string Costura = "4.1.0.0";
}
