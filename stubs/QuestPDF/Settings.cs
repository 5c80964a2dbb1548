// Stand-in for QuestPDF (which no registry here serves), written from PdfExportService's calls.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Library-wide settings. The licence is only stored; nothing checks it.</summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}
