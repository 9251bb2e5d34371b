namespace InovarMais.Core.Shared
{
	/// <summary>
	/// The part of the school a row comes from: regular teaching or the vocational part.
	/// </summary>
	public enum AppItem
	{
		EnsinoBasico,
		Profissional
	}
}
