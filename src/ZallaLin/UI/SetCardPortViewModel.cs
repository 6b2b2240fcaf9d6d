/*
 * Holds the state of a port-setting dialog. The toolkit's source generator turns the annotated
 * fields into observable properties, and the two methods into commands that take the window as
 * their parameter. Both commands close the window and record in IsConfirmed which one closed it;
 * an argument that is not a SetCardPortWindow does nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;

namespace ZallaLin.UI
{
    public partial class SetCardPortViewModel:ObservableObject
    {
        [ObservableProperty]
        private List<string> dataList;

        [ObservableProperty]
        private bool isConfirmed;

        [ObservableProperty]
        private string listBoxSelectedItem;


        [RelayCommand]
        private void Confirmed(object window)
        {
            if (window is SetCardPortWindow setCardPortWindow)
            {
                this.IsConfirmed = true;
                setCardPortWindow.Close();
            }
        }

        [RelayCommand]
        private void Canceled(object window)
        {
            if (window is SetCardPortWindow setCardPortWindow)
            {
                this.IsConfirmed = false;
                setCardPortWindow.Close();
            }
        }
    }
}
