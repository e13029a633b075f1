/*
 * Modal WPF window that asks whether a sale is cash or on account. On OK it copies the trimmed
 * text of each field into read-only properties for the caller to read after ShowDialog returns
 * true. Cancel returns false and leaves the properties at their defaults.
 */
using System;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Sales
{
    public partial class SelectAccountTypeDialog : Window
    {
        public string AccountNumber { get; private set; } = string.Empty;
        public string AccountName { get; private set; } = string.Empty;
        public string AddressName { get; private set; } = string.Empty;
        public string CustomerName { get; private set; } = string.Empty;
        public string Note { get; private set; } = string.Empty;

        public SelectAccountTypeDialog()
        {
            InitializeComponent();
        }

        public bool IsCashSale { get; private set; }
        public Guid? CustomerId { get; private set; }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate (null) state counts as not cash.
            IsCashSale = rbCash.IsChecked == true;
            AccountNumber= (txtAccountNumber.Text ?? string.Empty).Trim();
            AccountName = (txtAccountName.Text ?? string.Empty).Trim();
            AddressName= (txtAddressName.Text ?? string.Empty).Trim();
            CustomerName =(txtCustomerName.Text ?? string.Empty).Trim();
            Note= (txtNote.Text ?? string.Empty).Trim();
            // Blank or malformed text gives a null CustomerId rather than an error.
            if (Guid.TryParse((txtCustomerId.Text ?? string.Empty).Trim(), out var id))
            {
                CustomerId = id;
            }
            else
            {
                CustomerId = null;
            }
            // This is set only after every property has been filled.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
