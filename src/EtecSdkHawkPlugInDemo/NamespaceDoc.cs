namespace EtecSdkHawkPlugInDemo
{
	/// <summary>
	/// Dummy class to document the namespace
	/// </summary>
	class NamespaceDoc
	{ }
}
