/*
 * Steps once through a fixed copy of the notes given at construction; Completed is both the count
 * finished and the index of the current card.
 */
namespace FastTranslation.Core.Notes;

public sealed class ReviewSession
{
    private readonly List<Note> _cards;

    public ReviewSession(IEnumerable<Note> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);
        _cards = cards.ToList();
    }

    public IReadOnlyList<Note> Cards => _cards;
    public int Total => _cards.Count;
    public int Completed { get; private set; }
    public Note? Current => Completed < _cards.Count ? _cards[Completed] : null;
    public bool IsFinished => Completed >= _cards.Count;

    /// <summary>
    /// Returns whether a card remains after moving on; with two cards, the first call gives true
    /// and the second false.
    /// </summary>
    public bool Advance()
    {
        if (IsFinished) return false;
        Completed++;
        return !IsFinished;
    }
}
