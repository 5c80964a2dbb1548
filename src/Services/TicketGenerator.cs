using System.Security.Cryptography;
using BingoApp.Models;

namespace BingoApp.Services;

/// <summary>
/// Génération d'une série de cartes +10 selon les RÈGLES OFFICIELLES DGCP.
/// </summary>
public class TicketGenerator
{
    private readonly Random _rng;

    /// <summary>
    /// The seed fixes column counts, row layout and numbers, but not the codes, which come from
    /// RandomNumberGenerator.
    /// </summary>
    public TicketGenerator(int? seed = null)
    {
        _rng = seed.HasValue ? new Random(seed.Value) : new Random();
    }

    /// <summary>
    /// Paramètre optionnel <paramref name="seriesName"/> : permet de donner
    /// un NOM degicide par tirage (ex: TR1104_PUERICULTURE) dont les 4 premiers
    /// caractères alphanumériques servent de PRÉFIXE des codes cartes en mode
    /// SerialCodesOnTicket.
    /// <para>
    /// Pour garantir l'unicité globale entre tirages même si
    /// l'admin a réinitialisé les compteurs TicketNumber, le code généré
    /// inclut un code aléatoire lié au lot. Format :
    /// <c>{prefixe}-{lotAleatoire}-{suffixe4}{NumeroCarte}</c>. Le code de lot
    /// reste partagé entre les cartes d'un même tirage (1 tirage = 1 code)
    /// pour pouvoir regrouper les cartes, mais 2 tirages distincts auront
    /// 2 codes différents.
    /// </para>
    /// </summary>
    public LotSet GenerateSet(string name, int count, LotCodeMode codeMode,
                              int startNumber = 1,
                              string? seriesName = null,
                              string? designPresetName = null)
    {
        var set = new LotSet { Name = name, CodeMode = codeMode, DesignPresetName = designPresetName };
        var prefix = MakeSeriesPrefix(seriesName, name);
        // Suffixe partagé pour TOUTES les cartes du tirage (lie carte ↔ tirage)
        var batchSuffix = GenerateBatchCode();
        for (int i = 0; i < count; i++)
        {
            var ticket = GenerateTicket();
            // D4 is only a minimum width: start 9999 with two cards gives 9999, then 10000.
            ticket.TicketNumber = (startNumber + i).ToString("D4");
            ticket.SeriesName = seriesName;
            // Only this mode assigns LotCode.
            if (codeMode == LotCodeMode.SerialCodesOnTicket)
            {
                // Ex: TR11-7K3F2A-X9QP0001 (6 chars lot + 4 chars aleatoires + numero carte)
                //     TR11-7K3F2A-M4TB0002 (meme lot, carte 2)
                //     TR11-9X5B3M-H7RC0001 (autre tirage : lot different)
                var ticketSuffix = GenerateSuffix(4);
                // seriesName TR1104_PUERICULTURE gives TR11; with batch 7K3F2A, suffix X9QP and
                // card 1 the code is TR11-7K3F2A-X9QP0001.
                ticket.LotCode = $"{prefix}-{batchSuffix}-{ticketSuffix}{ticket.TicketNumber}";
            }
            set.Tickets.Add(ticket);
        }
        return set;
    }

    private static string MakeSeriesPrefix(string? seriesName, string fallbackName)
    {
        // A blank seriesName falls back to the set name. After upper-casing, only letters and
        // digits are kept, non-ASCII letters included, and if none are left the prefix is SER. For
        // example, "ab-c" gives ABC.
        var raw = !string.IsNullOrWhiteSpace(seriesName) ? seriesName! : fallbackName;
        var upper = new string(raw.ToUpperInvariant()
            .Where(char.IsLetterOrDigit).ToArray());
        if (upper.Length == 0) return "SER";
        if (upper.Length > 4) return upper.Substring(0, 4);
        return upper;
    }

    /// <summary>Code aleatoire unique par TIRAGE (6 chars alphanumerique
    /// majuscule, alphabet de 32 symboles), partage entre les cartes du meme
    /// tirage : 32^6 ≈ 1,07 milliard de combinaisons.</summary>
    private string GenerateBatchCode()
    {
        return GenerateSuffix(6);
    }

    private string GenerateSuffix(int len)
    {
        // RNG crypto (interdit utiliser Random pour des codes).
        return string.Create(len, this, static (span, self) =>
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            for (int i = 0; i < span.Length; i++)
                span[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        });
    }

    /// <summary>
    /// Génère UNE carte conforme aux règles officielles.
    /// </summary>
    public BingoTicket GenerateTicket()
    {
        // The card has 3 rows by 9 columns and 15 numbers, with 5 per row, 1 to 3 per column, and
        // numbers ascending down each column.
        var ticket = new BingoTicket();

        // Étape 1 : déterminer combien de nombres par colonne
        int[] perColumn = DistributeColumnCounts();

        // Étape 2 : pour chaque colonne, répartir ses nombres sur les rangées
        // contraintes : chaque rangée a exactement 5 colonnes occupées
        int[][] mask = BuildRowMask(perColumn);

        // Étape 3 : pour chaque colonne, tirer aléatoirement k nombres
        // dans la plage dédiée et les trier ascendant le long des rangées
        for (int col = 0; col < 9; col++)
        {
            // Column 0 holds 1-9, columns 1 to 7 hold col*10 to col*10+9, and column 8 holds
            // 80-90, which is 11 numbers.
            int from = col == 0 ? 1 : col * 10;
            int to = col == 8 ? 90 : col * 10 + 9;
            int k = perColumn[col];

            // Shuffling by random keys and taking k gives distinct numbers, and the sort makes
            // them ascend from top to bottom.
            int[] picked = Enumerable.Range(from, to - from + 1)
                .OrderBy(_ => _rng.Next())
                .Take(k)
                .OrderBy(n => n)
                .ToArray();

            int idx = 0;
            // This relies on the mask having exactly k ones in this column; more ones would
            // overrun picked.
            for (int row = 0; row < 3; row++)
            {
                if (mask[row][col] == 1)
                    ticket.Grid[row][col] = picked[idx++];
            }
        }

        return ticket;
    }

    /// <summary>
    /// Distribue 15 nombres sur 9 colonnes : chaque colonne reçoit au moins 1
    /// (au plus 3), les 6 restants sont répartis aléatoirement.
    /// </summary>
    private int[] DistributeColumnCounts()
    {
        // Each column starts at 1 (9 numbers) and 6 more are added for 15. The cap of 3 leaves
        // room for 18 extras, so the loop always ends.
        var counts = new int[9];
        for (int i = 0; i < 9; i++) counts[i] = 1;
        int remaining = 6;
        while (remaining > 0)
        {
            int c = _rng.Next(9);
            if (counts[c] < 3) { counts[c]++; remaining--; }
        }
        return counts;
    }

    /// <summary>
    /// Construit une matrice 3x9 (rangées x colonnes) binaire telle que :
    /// - sum par ligne = 5
    /// - sum par colonne = perColumn[col]
    /// </summary>
    private int[][] BuildRowMask(int[] perColumn)
    {
        // Random greedy placement can dead-end, for example when two rows are full and a later
        // column needs 2 cells, so it is retried up to 500 times with fresh random orders.
        for (int attempt = 0; attempt < 500; attempt++)
        {
            var mask = new int[3][];
            for (int i = 0; i < 3; i++) mask[i] = new int[9];
            int[] rowTotals = new int[3];
            bool ok = true;

            // Trier les colonnes dans un ordre aléatoire
            var cols = Enumerable.Range(0, 9).OrderBy(_ => _rng.Next()).ToArray();
            foreach (int col in cols)
            {
                int need = perColumn[col];
                // Choisir `need` rangées au hasard parmi celles
                // qui ont encore moins de 5 cases occupées
                var available = Enumerable.Range(0, 3)
                    .Where(r => rowTotals[r] < 5)
                    .OrderBy(_ => _rng.Next())
                    .ToList();
                // When fewer rows have room left than this column needs, the attempt is abandoned.
                if (available.Count < need)
                {
                    ok = false;
                    break;
                }
                foreach (int r in available.Take(need))
                {
                    mask[r][col] = 1;
                    rowTotals[r]++;
                }
            }

            if (ok && rowTotals.All(t => t == 5))
                return mask;
        }
        // Fallback déterministe (improbable mais sécurisé)
        return FallbackMask(perColumn);
    }

    /// <summary>
    /// Columns go in order, each one placed into the least-filled rows first, with every row capped
    /// at 5.
    /// </summary>
    private int[][] FallbackMask(int[] perColumn)
    {
        var mask = new int[3][];
        for (int i = 0; i < 3; i++) mask[i] = new int[9];
        int[] rowTotals = new int[3];
        for (int col = 0; col < 9; col++)
        {
            int need = perColumn[col];
            var sorted = Enumerable.Range(0, 3).OrderBy(r => rowTotals[r]).ToList();
            int placed = 0;
            foreach (int r in sorted)
            {
                if (placed >= need) break;
                if (rowTotals[r] < 5)
                {
                    mask[r][col] = 1;
                    rowTotals[r]++;
                    placed++;
                }
            }
        }
        return mask;
    }
}
