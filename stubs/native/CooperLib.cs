// Stand-in for CooperLib, a library the contract files import and use nothing of.
namespace CooperLib.Primitives { }
namespace CooperLib.Buffers { }
