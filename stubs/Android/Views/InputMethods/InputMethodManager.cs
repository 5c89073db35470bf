// Stands in for Mono.Android's Android.Views.InputMethods namespace, which AccountPage.2 imports; no member of it is called.
namespace Android.Views.InputMethods;

public class InputMethodManager : Java.Lang.Object
{
}
