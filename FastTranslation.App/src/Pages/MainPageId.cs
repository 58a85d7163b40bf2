/*
 * Names the ten main pages the app can show, numbered from zero.
 */
namespace FastTranslation.App.Pages;

public enum MainPageId
{
    Home,
    Word,
    Phrase,
    Sentence,
    Review,
    Document,
    Speech,
    Account,
    Plan,
    Settings
}
