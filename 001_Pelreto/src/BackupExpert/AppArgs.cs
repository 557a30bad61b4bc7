using System;
using System.Collections.Generic;

using Pelreto.Shared;


namespace Pelreto.BackupExpert;

/// <summary>
/// An "app arguments" data.
/// </summary>
/// <remarks>(normally instances are initialized with 'Environment.GetCommandLineArgs()' result)</remarks>
internal sealed class AppArgs: ArgsBase
	{
	/// <summary>
	/// "Start task" argument name.
	/// </summary>
	/// <value>("/startTask:")</value>
	internal const string
		argName_StartTask = "/startTask:";
	//~
	/// <summary>
	/// "App is started minimized" argument name.
	/// </summary>
	/// <value>("/startMinimized")</value>
	internal const string
		argName_StartMinimized = "/startMinimized";
	//~
	/// <summary>
	/// "App is restarted" argument name.
	/// </summary>
	/// <value>("/isRestart")</value>
	internal const string
		argName_IsRestart = "/isRestart";


	/// <summary>
	/// {true} if any "start minimized" arg is specified.
	/// </summary>
	internal readonly bool StartMinimized;

	/// <summary>
	/// {true} if the app is restarted by itself.
	/// </summary>
	internal readonly bool IsRestart;

	/// <summary>
	/// A "start tasks" identity strings collection.
	/// </summary>
	internal readonly RoArr<string> StartTasks;


	/// <summary>
	/// A collection of unknown arg strings.
	/// </summary>
	internal readonly RoArr<string> UnknownArgs;

	/// <summary>
	/// A collection of duplicate "special" args.
	/// </summary>
	internal readonly RoArr<string> DuplicateArgs;


	internal AppArgs(string allArgs): this(SplitArgs(allArgs)) {}

	internal AppArgs(string[]? args)
		{
		// With no args, all arrays keep their default value and both flags stay false.
		if(args == null || args.Length == 0) return;
		

		List<string>?
		startTasks = null, unknownArgs = null, duplicateArgs = null;


		for(int i = 0; i < args.Length; ++i)
			{
			string? argValue = args[i];

			// The switch names are matched case-insensitively; a repeat of StartMinimized or
			// IsRestart is recorded in DuplicateArgs instead of being applied twice.
			if( argValue.Equals(argName_StartMinimized, StringComparison.InvariantCultureIgnoreCase) )
				{
				if(!StartMinimized)
					StartMinimized = true;
				else
					AddToList(ref duplicateArgs, argValue);
				}
			else if( argValue.Equals(argName_IsRestart, StringComparison.InvariantCultureIgnoreCase) )
				{
				if(!IsRestart)
					IsRestart = true;
				else
					AddToList(ref duplicateArgs, argValue);
				}
			else if( argValue.StartsWith(argName_StartTask, StringComparison.InvariantCultureIgnoreCase) )
				{
				if(startTasks == null)
					startTasks = new List<string>(/*capacity*/16);

				// Repeated /startTask: values are all kept; the text after the colon has its quote
				// marks filtered out.
				startTasks.Add( FilterOutQuoteMarks(argValue.Substring(argName_StartTask.Length)) );
				}
			else
				//~ unknown token
				AddToList(ref unknownArgs, argValue);
			}


		if(startTasks != null)
			StartTasks = new RoArr<string>(startTasks);

		if(unknownArgs != null)
			UnknownArgs = new RoArr<string>(unknownArgs);

		if(duplicateArgs != null)
			DuplicateArgs = new RoArr<string>(duplicateArgs);
		}

	static string[]? SplitArgs(string allArgs)
		{
		List<string>? result = null;
		int iStart = 0;
		bool inQuotes = false;

		for(int i = 0, n = allArgs.Length; true; ++i)
			{
			bool reachedEnd = (i >= n);
			// A virtual trailing space at the end flushes the last token without separate code
			// after the loop.
			char c = (reachedEnd)? /*any "separating" character*/' ' : allArgs[i];

			if(c == '"')
				{
				// Quote marks only toggle quoting and stay inside the token, so `a" b"` becomes
				// one token and AppArgs removes the quotes later.
				inQuotes = !inQuotes;
				}
			else if(!inQuotes)
				{
				if(c == ' ' || c == '\t')
					{
					//~ a "separator" character is found

					if(iStart < i)
						{
						// A token can be made only of whitespace other than space and tab, so
						// trimmed tokens that come out empty are skipped.
						string tokenPart = allArgs.Substring(iStart, i - iStart).Trim(); //< ...could be just a sequence of spaces and tabs

						//~ add the partial token

						if(tokenPart.Length > 0)
							{
							if(result == null)
								result = new List<string>(/*capacity*/16);

							result.Add(tokenPart);
							}
						}

					iStart = i + 1;
					}
				}


			if(reachedEnd) //< (the top level 'for' loop end reached)
				break; // <<
			}

		//^ (note: it's allowed to return a {null} here which serves as additional argument validity check;
		//~ i.e. just empty "list of args" and nonexistent ones are equivalent then)

		return result?.ToArray();
		}
	}
