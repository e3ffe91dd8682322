/*
 * Exercises Settings through the object GetInstance returns: saving writes values that a freshly
 * built Settings reads back, Save refuses an empty or missing scripts folder, and Commit fails
 * without BeginTransaction and rolls back on failure. Each test reports failures through
 * LastException.
 */
using System;
using System.IO;
using DesignSkinEditor.Models;
using Xunit;

namespace Backend.Tests
{
	public class SettingsTests
	{
		private readonly Settings _settings = Settings.GetInstance();
		private readonly string _scripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");

		/// <summary>
		/// xUnit builds a new class instance for every test, so this runs before each one and
		/// restores ScriptsPath after a test left it empty or missing.
		/// </summary>
		public SettingsTests()
		{
			// What an installer lays down: the Scripts folder beside the program.
			Directory.CreateDirectory(_scripts);
			_settings[Settings.ScriptsPath] = _scripts;
		}

		[Fact]
		public void SaveWritesTheValuesThatTheNextStartReads()
		{
			// A first save, on a machine where the settings folder is not there yet.
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Syvonix";
			// Removing the folder recursively makes Save create it itself.
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
			_settings[Settings.SameCSSClasses] = bool.TrueString;
			// The characters < and & must come back unchanged after the save and read.
			_settings["Greeting"] = "a < b & c";

			// LastException is passed through Files.Message so a failed save shows its cause.
			Assert.True(_settings.Save(), Files.Message(_settings.LastException));

			// A successful Save appends a trailing backslash to ScriptsPath in place.
			Assert.Equal(_scripts + "\\", _settings[Settings.ScriptsPath]);
			// A second Settings is built through its non-public constructor, so it reads the saved
			// values as the next start would.
			Settings next = (Settings)Activator.CreateInstance(typeof(Settings), true);
			Assert.Equal("a < b & c", next["Greeting"]);
			Assert.Equal(bool.TrueString, next[Settings.SameCSSClasses]);
			// This key was never set here, so True comes from a default.
			Assert.Equal(bool.TrueString, next[Settings.BackupSkinBeforeDeletion]);
			Assert.Null(next["Unknown"]);
		}

		[Fact]
		public void SaveRefusesAnEmptyOrMissingScriptsFolder()
		{
			_settings[Settings.ScriptsPath] = string.Empty;
			Assert.False(_settings.Save());
			Assert.Contains("cannot be empty", _settings.LastException.Message);

			_settings[Settings.ScriptsPath] = _scripts + "-missing";
			Assert.False(_settings.Save());
			Assert.Contains("Cannot found the folder", _settings.LastException.Message);
		}

		[Fact]
		public void CommitNeedsBeginTransactionAndRestoresTheValuesWhenItFails()
		{
			Assert.False(_settings.Commit());
			Assert.Contains("BeginTransaction", _settings.LastException.Message);

			// False is set before BeginTransaction so the rollback target is known.
			_settings[Settings.SameCSSClasses] = bool.FalseString;
			_settings.BeginTransaction();
			_settings[Settings.SameCSSClasses] = bool.TrueString;
			_settings[Settings.ScriptsPath] = _scripts + "-missing";

			// The missing folder makes the save inside Commit fail, and both values return to what
			// they were at BeginTransaction, with no trailing backslash.
			Assert.False(_settings.Commit());
			Assert.Equal(bool.FalseString, _settings[Settings.SameCSSClasses]);
			Assert.Equal(_scripts, _settings[Settings.ScriptsPath]);
		}
	}
}
