/*
 * Defines named string variables with a scope. Names and values are trimmed when set, and FullName
 * wraps the name in percent signs. Variable adds reading and writing of process environment
 * variables and static helpers. These helpers detect a %...% token in a string, pull out the first
 * one, replace tokens with variable values, and find variables by name regardless of case.
 */
namespace SharedLib.Management
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	[Serializable]
	[DataContract]
    public class VariableBase : ItemBase, IVariable
    {
        private string value;
        private string name;
		private ModuleScopes scope;

        [DataMember]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                // Trims surrounding whitespace, so " PATH " is stored as "PATH". Null and empty
                // are stored unchanged.
                if (!String.IsNullOrEmpty(value))
                {
                    value = value.Trim();
                }
                this.name = value;
                this.RaisePropertyChanged("Name");
            }
        }

        [DataMember]
        public string Value
        {
            get { return this.value; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    value = value.Trim();
                }
                this.value = value;
                this.RaisePropertyChanged("Value");
				// ExpandedValue is computed from Value, so it is reported as changed as well.
				this.RaisePropertyChanged("ExpandedValue");
            }
        }

        [DataMember]
        public ModuleScopes Scope
        {
            get { return this.scope; }
            set
            {
                this.scope = value;
                this.RaisePropertyChanged("Scope");
            }
        }

		[DataMember]
		public string FullName
        {
			get
			{
				// "Path" gives "%Path%", "%Path%" is returned unchanged, and a null Name gives
				// null.
				if (Name != null)
				{
					string fullName = Name;
					if (!fullName.StartsWith("%"))
					{
						fullName = "%" + fullName;
					}
					if (!fullName.EndsWith("%"))
					{
						fullName += "%";
					}
					return fullName;
				}
				return Name;
			}
			// Derived from Name, so a stored value is ignored when read back.
			private set { }
        }
	}

	[Serializable]
	[DataContract]
	public class Variable : VariableBase
	{
		/// <summary>
		/// Expands %NAME% references using the current process environment at each read.
		/// </summary>
		public string ExpandedValue { get { return Environment.ExpandEnvironmentVariables(Value); } }

		public void Set(bool expand)
		{
			if (expand)
			{
				// With expand set, references inside Value are resolved before the variable is
				// stored.
				Environment.SetEnvironmentVariable(Name, Environment.ExpandEnvironmentVariables(Value));
			}
			else
			{
				Environment.SetEnvironmentVariable(Name, Value);
			}
			RaisePropertyChanged("ExpandedValue");
		}

		public void Reset()
		{
			// Setting an environment variable to an empty string removes it from the process.
			Environment.SetEnvironmentVariable(Name, String.Empty);
			RaisePropertyChanged("ExpandedValue");
		}

		public static bool HasVariable(string value)
		{
			// Needs two percent signs. "a%b%c" gives 1 and 3, so true. "50%" finds no second one,
			// so false.
			int indexOfFirstPercent = value.IndexOf('%');
			int indexOfLastPercent = value.IndexOf('%', indexOfFirstPercent + 1);
			return ((indexOfFirstPercent != -1) & (indexOfLastPercent != -1));
		}

		public static string GetVariableName(string value)
		{
			int indexOfFirstPercent = value.IndexOf('%');
			int indexOfLastPercent = value.IndexOf('%', indexOfFirstPercent + 1);
			if ((indexOfFirstPercent != -1) & (indexOfLastPercent != -1))
			{
				// Returns the first token with both percent signs. For "x%HOME%y", indexes 1 and 6
				// give length 6, so the result is "%HOME%".
				return value.Substring(indexOfFirstPercent, (indexOfLastPercent - indexOfFirstPercent) + 1);
			}
			return String.Empty;
		}

		public static string GetVariableString(string variableString, IEnumerable<Variable> variablesList)
		{
			if (HasVariable(variableString))
			{
				// An empty list leaves the string unchanged.
				if (variablesList.Count() == 0)
				{
					return variableString;
				}
				
				foreach (var variable in variablesList)
				{
					// Replaces with the raw Value, not the expanded one, in list order and
					// case-sensitively. A value containing a later variable's token is replaced
					// again by that later variable.
					variableString = variableString.Replace(variable.FullName, variable.Value);
				}
				return variableString;
			}
			return variableString;
		}

		public static Variable FindVariable(IList<Variable> variablesList, string variableName)
		{
			foreach (var variable in variablesList)
			{
				// Compares names ignoring case and returns the first match, or null if none match.
				if (String.Compare(variable.Name, variableName, true) == 0)
				{
					return variable;
				}
			}
			return null;
		}

		public static List<Variable> FindVariables(IList<Variable> variablesList, string variableName)
		{
			if (variablesList != null)
			{
				List<Variable> result = new List<Variable>();
				foreach (var variable in variablesList)
				{
					if (String.Compare(variable.Name, variableName, true) == 0)
					{
						result.Add(variable);
					}
				}
				return result;
			}
			// A null list raises NullReferenceException instead of returning an empty list.
			throw new NullReferenceException("Variables list.");
		}
    }
}
