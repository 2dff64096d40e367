// Stand-in for Autodesk Inventor's interop assembly (namespace Inventor): Inventor cannot run here.
// It declares the types and members that src/ calls and gives them just the behaviour that the
// add-in's jobs read back; it renders nothing. MainWindow.cs is a plain host window in its place.
namespace Inventor
{
}
