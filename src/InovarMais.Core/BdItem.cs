namespace InovarMais.Core
{
	/// <summary>
	/// The school's databases. The name of each item is the name of its database.
	/// </summary>
	public enum BdItem
	{
		Ensino,
		Profissional,
		DataEnsino
	}
}
