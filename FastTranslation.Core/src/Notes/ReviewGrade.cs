/*
 * Review grades numbered Forgot 0 through Known 3 in declaration order.
 */
namespace FastTranslation.Core.Notes;

public enum ReviewGrade
{
    Forgot,
    Fuzzy,
    Familiar,
    Known,
}
