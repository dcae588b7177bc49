/*
 * Creates map view models for access scene nodes. Only nodes whose type id is "DIP" or "DOP" get a
 * DipDopMapItemViewModel, built with the injected states repository. Every other node yields a
 * completed task whose result is null.
 */
namespace Ixdalin.MapViewer.Access
{
    using System;
    using System.Threading.Tasks;
    using Ixdalin.MapView.Core.Desktop;
    using Ixdalin.MapView.Core.Desktop.SceneNodes;
    using Ixdalin.MapView.Core.Desktop.ViewModels;
    using Ixdalin.MapView.Core.Policies;
    using Ixdalin.MapView.Core.SceneNodes;
    using Ixdalin.MapViewer.Access.States;
    using Ixdalin.MapViewer.Access.ViewModels;
    using Serilog;

    internal class AccessModuleViewModelFactory : IModuleViewModelFactory
    {
        private readonly StatesRepository _statesRepository;

        public AccessModuleViewModelFactory(StatesRepository statesRepository)
        {
            _statesRepository = statesRepository ?? throw new ArgumentNullException(nameof(statesRepository));
        }

        public Task<BaseEditorViewModel> CreateMapViewModel(ISceneNodeVisualRepository sceneNodeVisualRepository, ISceneNode sceneNode, MapRenderContext renderContext, IMapViewPolicy policy)
        {
            if (sceneNode is null)
            {
                throw new ArgumentNullException(nameof(sceneNode));
            }

            BaseEditorViewModel viewModel;

            // This is an ordinal, case-sensitive comparison, so a type id such as "dip" falls
            // through to the null branch.
            if (sceneNode.TypeId == "DIP" || sceneNode.TypeId == "DOP")
            {
                viewModel = new DipDopMapItemViewModel(sceneNodeVisualRepository, _statesRepository, policy, renderContext, sceneNode);
            }
            else
            {
                // A null result tells the caller that this module supplies no specific view model
                // for the node.
                viewModel = null;
            }

            return Task.FromResult(viewModel);
        }
    }
}
