using CommunityToolkit.Mvvm.Messaging.Messages;

namespace QuadeTec
{
  /// <summary> Znak z hardwarové klávesnice </summary>
  public class KeyPressMessage(char AValue) : ValueChangedMessage<char>(AValue);

  /// <summary> Kód načtený čtečkou čárových kódů </summary>
  public class BarcodeMessage(string AValue) : ValueChangedMessage<string>(AValue);

  /// <summary> Přepnutí celoobrazovkového režimu </summary>
  public class FullScreenMessage(bool AValue) : ValueChangedMessage<bool>(AValue);
}
