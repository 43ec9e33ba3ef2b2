using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace MailClient
{
	/// <summary>
	/// Applies the filing rules read from the rules file to messages.
	/// </summary>
	internal class Rules
	{
		private const string RULES_FILENAME = "rules.txt";
		private const char RULE_PART_SEPARATOR = '\t';
		private ArrayList rules = new ArrayList();

		private class Rule
		{
			private const char ARGUMENT_SEPARATOR = ',';
			public const int NO_RULE_REDIRECTION = -1;
			private const string RULE_REDIRECTION_PREFIX = "Rule";
			private string field;
			private string regEx;
			private string actionName;
			private string[] actionArgs;

			public Rule(string[] args)
			{
				try
				{
					field = args[0];
					regEx = args[1];
					actionName = args[2];
					if (args.Length > 3)
						actionArgs = args[3].Split(ARGUMENT_SEPARATOR);
				}
				catch
				{
					throw new RulesException("Rule format error.");
				}
			}
/// <summary>
/// Checks for rule redirection.
/// </summary>
			public int GetRedirectionNo()
			{
				if (actionName.StartsWith(RULE_REDIRECTION_PREFIX))
				{
					// "RuleN" redirects to the rule at zero-based index N in file order; for
					// example "Rule2" evaluates the third line. A non-numeric suffix makes
					// Int32.Parse throw.
					return Int32.Parse(actionName.Substring(RULE_REDIRECTION_PREFIX.Length));
				}
				else
				{
					return NO_RULE_REDIRECTION;
				}
			}
/// <summary>
/// Tests whether a file matches this rule.
/// </summary>
			public bool Matches(string filePath)
			{
				// A message without the field does not match.
				string fieldText = Header.GetFieldValue(filePath, field);
				if (fieldText == null)
					return false;
				Regex expr = new Regex(regEx);
				Match m = expr.Match(fieldText);
				return m.Success;
			}
/// <summary>
/// Evaluate this rule for a given file.
/// </summary>
			public bool Evaluate(string filePath)
			{
				// The file path is put in front of the rule's arguments; for example, arguments
				// "inbox" become {filePath, "inbox"} for CopyFileToFolder.
				string[] performArgs = new string[actionArgs.Length + 1];
				performArgs[0] = filePath;
				actionArgs.CopyTo(performArgs, 1);
				if (Matches(filePath))
				{
					new Action(actionName, performArgs);
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		private class Action
		{
			public Action(string method, string[] arguments)
			{
				ActionMethods actionObj = new ActionMethods();
				System.Type type = actionObj.GetType();
				// The action name must match a public method of ActionMethods exactly, and the
				// argument count must match that method's parameters.
				System.Reflection.MethodInfo methodInfo = type.GetMethod(method);
				methodInfo.Invoke(actionObj, arguments);
			}
		}

		private class ActionMethods
		{

			public void CopyFileToFolder(string filePath, string folderName)
			{
				string folderPath = Base.mailDirPath + "\\" + folderName;
				Base.mailDirManager.AddFile(folderPath, filePath);
			}

			/// <summary>
			/// Deletes the file at the index given in the rule from the folder of the message.
			/// </summary>
			public void DeleteFile(string filePath, string index)
			{
				string folderPath = Path.GetDirectoryName(filePath.Replace('\\', Path.DirectorySeparatorChar));
				Base.mailDirManager.DeleteFile(folderPath, int.Parse(index));
			}

			public void MoveFileToFolder(string filePath, string folderName)
			{
				string folderPath = Base.mailDirPath + "\\" + folderName;
				Base.mailDirManager.AddFile(folderPath, filePath);
				// The source is deleted only after AddFile has returned, through the mail store so
				// that the list drops its row.
				((MailDirManager)Base.mailDirManager).DeleteFile(filePath);
			}
		}

		/// <summary>
		/// Represents an exception in the parsing of a rule.
		/// </summary>
		private class RulesException : Exception
		{
			private string errorString;
  
			public RulesException(string s) : base(s)
			{
				errorString = s;
			}
  
			public override string ToString()
			{
				return errorString;
			}
		}

		public Rules()
		{
			string fileName = Base.basePath + "\\" + RULES_FILENAME;
			if (File.Exists(fileName))
			{
				StreamReader rulesStream = new StreamReader(fileName);
				try
				{
					try
					{
						string currRule;
						while ((currRule = rulesStream.ReadLine()) != null)
						{
							// Each line holds tab-separated parts: field, regex, action, and
							// optional comma-separated arguments. Any failure, including on an
							// empty line with fewer than three parts, is rethrown as "Rule reading
							// error."
							rules.Add(new Rule(currRule.Split(RULE_PART_SEPARATOR)));
						}
					}
					catch
					{
						throw new RulesException("Rule reading error.");
					}
				}
				finally
				{
					rulesStream.Close();
				}
			}
		}

		public void Apply(string filePath)
		{
			ArrayList applied = new ArrayList();
			foreach (Rule r in rules)
			{
				// A message that a rule has moved away gets no further rule.
				if (!File.Exists(filePath)) break;
				int index;
				// For a redirect, this rule's regex must match, and then the target rule's own
				// regex is tested again inside Evaluate. Each rule is applied to a message once,
				// so a target that a redirect has applied is passed over in its own turn.
				if ((index = r.GetRedirectionNo()) != Rule.NO_RULE_REDIRECTION)
				{
					if (r.Matches(filePath) && !applied.Contains(rules[index]))
					{
						ApplyRuleN(filePath, index);
						applied.Add(rules[index]);
					}
				}
				else if (!applied.Contains(r))
				{
					r.Evaluate(filePath);
					applied.Add(r);
				}
			}	
		}

		public void ApplyRuleN(string filePath, int ruleNo)
		{
			Rule r = (Rule)rules[ruleNo];
			r.Evaluate(filePath);
		}
		
		/// <summary>
		/// Returns the number of rules defined.
		/// </summary>
		public int Length()
		{
			return rules.Count;
		}
	}
}
