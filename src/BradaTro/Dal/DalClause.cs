/*
 * Holds one search clause as five strings, a type, a boolean operator and up to three parameters,
 * and can be copied field by field.
 */
using System;

using BradaTro.Exceptions;

namespace BradaTro.Dal
{
	[Serializable]
	public class DalClause
	{
		private string type;
		private string booleanOperator;
		private string param;
		private string param2;
		private string param3;
		
		public DalClause()
		{
		}

		/// <summary>
		/// Copies all five fields, so edits to either clause afterwards leave the other alone; a
		/// null source throws.
		/// </summary>
		public DalClause( DalClause source )
		{
			type = source.type;
			booleanOperator = source.booleanOperator;
			param = source.param;
			param2 = source.param2;
			param3 = source.param3;
		}
		public string Type
		{
			get { return type; }
			set { type = value; }
		}
		public string Operator
		{
			get { return booleanOperator; }
			set { booleanOperator = value; }
		}

		public string Parameter
		{
			get { return param; }
			set { param = value; }
		}
		public string Parameter2
		{
			get { return param2; }
			set { param2 = value; }
		}
		public string Parameter3
		{
			get { return param3; }
			set { param3 = value; }
		}
	}
}
