/*
 * Switches the app's language at runtime by rewriting the locale in a context's resource
 * configuration, and does the same for the application context when that is a different object.
 * GetLocale and SetLocale hide the API-level differences: a single locale below 24, a locale list
 * from 24 on. The remaining helpers read the system language, reload an activity's manifest title
 * and log when the active locale differs from the expected one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Content;
using Android.OS;
using Java.Lang;
using MiniReader.Application;
using AndroidException = Java.Lang.Exception;
using Locale = Java.Util.Locale;

namespace MiniReader.Helpers
{
	internal static class AndroidLanguageHelper
	{
		public static string GetTwoLetterSystemLanguageCode()
		{
			return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		}
        
		public static void SwitchLanguageIfNecessary(Context context, string selectedLanguageCode)
		{
			if (string.IsNullOrEmpty(selectedLanguageCode))	return;
			
			UpdateConfigurationIfNecessary(context, selectedLanguageCode);
			
			// might not be necessary, but wanted to ensure all changes are picked up
			var applicationContext = context.ApplicationContext;
			if (context != applicationContext)
			{
				UpdateConfigurationIfNecessary(applicationContext, selectedLanguageCode);
			}
		}

		public static void ResetActivityTitle(Android.App.Activity activity)
		{
			try
			{
				var info = activity.PackageManager.GetActivityInfo(activity.ComponentName, Android.Content.PM.PackageInfoFlags.MetaData);
				// LabelRes is 0 when the manifest declares no label for the activity; the title is
				// then left unchanged.
				if (info.LabelRes != 0) 
				{
					activity.SetTitle(info.LabelRes);
				}
			}
			catch (Android.Content.PM.PackageManager.NameNotFoundException) 
			{}
		}

		public static void LogLanguageDiscrepancy(string tag, string method, Context context, string expectedLanguageCode)
		{
			var resources = context.Resources;
			var configuration = resources.Configuration;
			var locale = GetLocale(configuration);
			var currentLocale = locale.ToString();
			// This comparison is case-sensitive, so current locale "de_DE" with expected "de" logs
			// nothing.
			if (!currentLocale.StartsWith(expectedLanguageCode))
			{
				Logger.Warn(tag, method, "Language mismatch", new Dictionary<string, string> {{"current", currentLocale}, {"expected", expectedLanguageCode}});
			}
		}
        
		private static void UpdateConfigurationIfNecessary(Context context, string selectedLanguageCode)
		{
			var resources = context.Resources;
			var configuration = resources.Configuration;
			var locale = GetLocale(configuration);
			// This comparison ignores case, so current "en_US" with selected "EN" returns early,
			// while selected "de" builds a new locale. Locale.Default is also changed for the
			// whole process.
			if (locale.ToString().ToLower().StartsWith(selectedLanguageCode.ToLower()))
				return;
			
			var newLocale = CreateLocale(selectedLanguageCode);
			Locale.Default = newLocale;
			SetLocale(configuration, newLocale);
			context.Resources.UpdateConfiguration(configuration, resources.DisplayMetrics);
		}
        
		private static Locale CreateLocale(string languageCode)
		{
			// "pt_BR" becomes Locale("pt", "BR") and "de" becomes Locale("de"); only the first two
			// segments are used.
			if (languageCode.Contains('_'))
			{
				var strings = languageCode.Split('_');
				return new Locale(strings[0], strings[1]);
			}

			return new Locale(languageCode);
		}

		private static Locale GetLocale(Android.Content.Res.Configuration config)
		{
            if ((int)Build.VERSION.SdkInt < 24)
            {
				return config.Locale;
            }
            else
            {
				// From API 24 the first entry in the locale list is the active one.
				return config.Locales.Get(0);
			}
        }
        
        private static void SetLocale(Android.Content.Res.Configuration config, Locale locale)
        {
            if ((int)Build.VERSION.SdkInt >= 24)
            {
	            // The new locale goes first, then the default list without duplicates of it, in
	            // order. For example, default [en_US, de_DE] with new de_DE gives [de_DE, en_US].
	            var listOfLocales = new List<Locale> { locale };
	            var localeList = LocaleList.Default; 
                for (int i = 0; i < localeList.Size(); i++)
                {
                    if (!localeList.Get(i).Equals(locale))
                    {
                        listOfLocales.Add(localeList.Get(i));
                    }
                }

                config.Locales = new LocaleList(listOfLocales.ToArray());
            }
            else if((int)Build.VERSION.SdkInt >= 17)
            {
                config.SetLocale(locale);
            }
            else
            {
                config.Locale = locale;
            }
        }
    }
}
