// Stand-in for CodeStage Anti-Cheat Toolkit (CodeStage.AntiCheat.ObscuredTypes): a bool kept as it is, converting to and from bool.
namespace CodeStage.AntiCheat.ObscuredTypes
{
	public struct ObscuredBool
	{
		bool m_value;

		ObscuredBool(bool value)
		{
			m_value = value;
		}

		public static implicit operator ObscuredBool(bool value)
		{
			return new ObscuredBool(value);
		}

		public static implicit operator bool(ObscuredBool value)
		{
			return value.m_value;
		}

		public override string ToString()
		{
			return m_value.ToString();
		}
	}
}
