namespace eltarix.Gui
{
}
