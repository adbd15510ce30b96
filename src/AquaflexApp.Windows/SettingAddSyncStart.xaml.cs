using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using Velsavel;
using Velsavel.Data;
using Velsavel.Data.Types;

using Velsavel.Products;
using Velsavel.Products.SI162;
using Velsavel.Products.SI95;
using Velsavel.Products.AquaflexApp.Windows.Sync;

namespace Velsavel.Products.AquaflexApp.Windows
{
    /// <summary>
    /// Interaction logic for SettingAddSyncStart.xaml
    /// </summary>
    public partial class SettingAddSyncStart : UserControl
    {
        public SettingAddSyncStart()
        {
            InitializeComponent();
        }
    }
}
