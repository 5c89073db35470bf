// Stands in for Mono.Android's Android.App.Activity: a screen the device creates for an intent naming it and hands
// later intents to, with the results of the activities it starts for a result.
using Android.Content;
using Android.OS;

namespace Android.App;

public class Activity : Context
{
    public Intent? Intent { get; set; }

    protected virtual void OnCreate(Bundle? savedInstanceState)
    {
    }

    protected virtual void OnNewIntent(Intent? intent)
    {
    }

    protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
    }

    // The started activity is recorded; a system consent screen answers as its user does (see Context.StartActivity)
    // and the result comes back here: Ok when the user agreed.
    public void StartActivityForResult(Intent intent, int requestCode)
        => OnActivityResult(requestCode, Launch(intent) ? Result.Ok : Result.Canceled, null);

    internal void Create(Intent intent)
    {
        Intent = intent;
        OnCreate(null);
    }

    internal void DeliverNewIntent(Intent intent) => OnNewIntent(intent);
}

public enum Result
{
    Canceled = 0,
    Ok = -1,
}
