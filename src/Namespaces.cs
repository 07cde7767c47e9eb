// Namespaces that files import but take no type from.
namespace FredaCommon { }
namespace FredaMauiShared { }
namespace Freda_Maui.ViewModels { }
namespace Freda_Maui.Events { }
namespace Freda_Maui.View.MyControls { }
namespace Freda_Maui.Common { }
