// Namespaces that the data connector's files import, but whose types none of them uses.
namespace BellaLin.Quavovio3.Infrastructure.Database { }
namespace BellaLin.Quavovio3.Infrastructure.Enums { }
namespace BellaLin.Quavovio3.Infrastructure.Extensions { }
namespace BellaLin.Quavovio.DataConnectorClasses.Extensions { }
