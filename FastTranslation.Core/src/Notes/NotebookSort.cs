namespace FastTranslation.Core.Notes;
