// Namespaces that src files import but take no type from. Declaring them keeps those using
// directives valid.
namespace Zennenex.Kernal.Algorithm { }
namespace Zennenex.Kernal.Database { }
namespace Zennenex.Kernal.DbPersist { }
namespace Zennenex.Kernal.Experiments { }
namespace Zennenex.Kernal.ExposureMachine { }
namespace Zennenex.Kernal.Flow { }
namespace Zennenex.Kernal.Framework { }
namespace Zennenex.Kernal.Geometrys { }
namespace Zennenex.Kernal.Json { }
namespace Zennenex.Kernal.LogHelper { }
namespace Zennenex.Kernal.Misc { }
namespace Zennenex.Kernal.MotionCard { }
namespace Zennenex.Kernal.Motor { }
namespace Zennenex.Kernal.MotorControl.Configurations { }
namespace Zennenex.Kernal.Motors { }
namespace Zennenex.Kernal._3D.EasyVectorMath { }
namespace Zennenex.Product.ProduceRecord { }
