/*
 * Picks the language for console messages from the current thread's UI culture. Main reads
 * WizardLanguage only after Initialize has set it.
 */
using System;
using System.Threading;

namespace InstallationFilesExtractor
{
    public static class LocalizationHelper
    {
        static WizardLanguageInfo m_WizardLanguage;

        public static WizardLanguageInfo WizardLanguage
        {
            get
            {
                return m_WizardLanguage;
            }
            set
            {
                m_WizardLanguage = value;
            }
        }

        public static void Initialize()
        {
            // The two-letter ISO name is lower-cased before the comparison, so only "de" selects
            // German. Every other culture, for example "fr", falls back to English.
            string languageName = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

            if ("de" == languageName)
            {
                m_WizardLanguage = WizardLanguageInfo.German;
            }
            else
            {
                m_WizardLanguage = WizardLanguageInfo.English;
            }
        }
    }

    public enum WizardLanguageInfo
    { 
        English = 0,
        German
    }
}
