using System;
using System.Data;

namespace elbeRen
{
	/// <summary>
	/// One stored procedure parameter, built from a row of GetParams' result; a parameter node's
	/// Tag, so the PropertyGrid lists its columns as read-only properties.
	/// </summary>
	public class Parameter
	{
		private string _SpName;
		private string _Name;
		private string _Type;
		private int _Size;
		private byte _Precision;
		private byte _Scale;
		private bool _Nullable;
		private bool _OutParam;

		public Parameter(DataRow dr)
		{
			_SpName = Convert.ToString(dr["SpName"]);
			_Name = Convert.ToString(dr["Name"]);
			_Type = Convert.ToString(dr["Type"]);
			_Size = Convert.ToInt32(dr["Size"]);
			_Precision = Convert.ToByte(dr["Precision"]);
			_Scale = Convert.ToByte(dr["Scale"]);
			_Nullable = Convert.ToBoolean(dr["Nullable"]);
			_OutParam = Convert.ToBoolean(dr["OutParam"]);
		}

		public string SpName
		{
			get { return _SpName; }
		}

		public string Name
		{
			get { return _Name; }
		}

		public string Type
		{
			get { return _Type; }
		}

		public int Size
		{
			get { return _Size; }
		}

		public byte Precision
		{
			get { return _Precision; }
		}

		public byte Scale
		{
			get { return _Scale; }
		}

		public bool Nullable
		{
			get { return _Nullable; }
		}

		public bool OutParam
		{
			get { return _OutParam; }
		}
	}
}
