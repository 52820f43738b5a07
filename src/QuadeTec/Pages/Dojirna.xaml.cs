using CommunityToolkit.Maui.Core;
using QuadeTec.Controls;
using QuadeTec.ModelsAndEnums;
using QuadeTec.Stores;
using QuadeTec.Themes;
using QuadeTec.ViewModel;
using Plugin.Maui.Audio;

namespace QuadeTec.Pages
{
    public partial class Dojirna : ContentPage
    {
    }
}
