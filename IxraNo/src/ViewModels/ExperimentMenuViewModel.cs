/*
 * Describes one entry of an experiment navigation menu: its title, id, icon and owning
 * ExperimentViewModel, plus optional sub-views of which one can be selected. Whether a divider
 * shows depends on both the collapsed state and the sub-view list, so each of those setters also
 * raises ShowSubViewDivider.
 */
using BranoTro.Experiment.UI.ViewModels;
using Prism.Mvvm;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace IxraNo.ViewModels
{
    public class ExperimentMenuViewModel : BindableBase
    {
        private List<SubMenuView> _subViews = new List<SubMenuView>();        
        private SubMenuView _selectedSubView;
        /// <summary>
        /// Starts collapsed, so the divider stays hidden until the menu is expanded.
        /// </summary>
        private bool _isCollapsed = true;

        public string Title { get; set; }
        public string ID { get; set; }
        public StreamGeometry Icon { get; set; }
        public SubMenuView SelectedSubView
        {
            get
            {
                return _selectedSubView;
            }
            set
            {
                _selectedSubView = value;                
                OnPropertyChanged(nameof(SelectedSubView));
                OnPropertyChanged(nameof(MenuNavigationText));
            }
        }
        public ExperimentViewModel ExperimentVM { get; set; }
        public string MenuNavigationText
        {
            get
            {
                // Reads only Title, yet it is raised again whenever SelectedSubView changes; a
                // null title becomes empty text.
                return Title ?? "";
            }
        }
        public List<SubMenuView> SubViews
        {
            get { return _subViews; }
            set
            {
                _subViews = value;
                OnPropertyChanged(nameof(SubViews));
                OnPropertyChanged(nameof(ShowSubViewDivider));
            }
        }
        public bool IsCollaped
        {
            get { return _isCollapsed; }
            set
            { 
                _isCollapsed = value; 
                OnPropertyChanged(nameof(IsCollaped)); 
                OnPropertyChanged(nameof(ShowSubViewDivider));
            }
        }
        public bool ShowSubViewDivider
        {
            get
            {
                // True only when expanded with at least one sub-view; a null list gives false
                // because the lifted comparison with null yields false.
                return !_isCollapsed && _subViews?.Count > 0;
            }
        }
        protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(name));
        }
        public class SubMenuView
        {
            public string Title { get; set; }
            /// <summary>
            /// May hold an int channel number, which ExperimentBaseViewModel uses to pick a sample
            /// when building default file names.
            /// </summary>
            public object Tag { get; set; }
        }
    }
}
