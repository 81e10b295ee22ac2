using System.Collections.ObjectModel;
using SukiUI.Dialogs;
using SukiUI.Toasts;
using ZenraTix.Models.Comment;

namespace ZenraTix.TransControls.Customer
{
    public partial class CustomerListViewModel
    {
        public CustomerListViewModel(CustomerListView currView)
        {
            _currView = currView;
            _searchInfo = new CommentSearchInfo
            {
                uId = getCurrUser().getActiveCurrUser()?.curruser_uid,
                isAll = true
            };
            SearchKey = string.Empty;
            CustomerList = new ObservableCollection<CommentSearchItem>();
            PageSize = 30;
            CurrPage = 1;
            InitializeReminderSettings();
            loadData();
        }

        public CustomerListViewModel(CustomerListView currView, ISukiDialogManager dialogManager, ISukiToastManager toastManager)
            : this(currView)
        {
            _dialogManager = dialogManager;
            _toastManager = toastManager;
        }
    }
}
