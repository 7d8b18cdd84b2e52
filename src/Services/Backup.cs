// AppState.4.cs imports this namespace; it holds no types.
namespace DorroRen.Backup { }
