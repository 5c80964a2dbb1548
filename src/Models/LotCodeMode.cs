namespace BingoApp.Models;

/// <summary>Ob die Lose eines Satzes einen Los-Code tragen.</summary>
public enum LotCodeMode
{
    WithLotCode,
    WithoutLotCode,
    SerialCodesOnTicket
}
