namespace BingoApp.Models;

public enum DesignElementType
{
    Title,
    Subtitle,
    TicketNumber,
    LotCode,
    SeriesName,
    Footer,
    CustomText,
    Grid,
    Image,
    Line,
    Rectangle
}
