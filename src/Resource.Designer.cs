namespace CaissePrinter;

public partial class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
{
}
