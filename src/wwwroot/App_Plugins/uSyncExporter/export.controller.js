(function () {
    'use strict';

    // The export dialog of a node's menu, and of a folder's (groupdialog.html sets folderExport).
    function exportController($scope, uSyncExporterService, navigationService) {
        var vm = this;
        var node = $scope.currentNode;

        vm.name = node.name;
        vm.item = {
            id: node.id, udi: node.udi, name: node.name, entityType: node.nodeType,
            includeChildren: !!$scope.folderExport || node.id === '-1', includeDependencies: true
        };
        vm.options = { includeFiles: true, includeSystemFiles: false, includeMediaFiles: false };

        uSyncExporterService.getSettings().then(function (settings) {
            vm.item.includeMedia = settings.includeMedia;
            vm.item.includeLinked = settings.includeLinked;
            vm.options.includeMediaFiles = settings.includeFiles;
        });
        uSyncExporterService.onUpdate(function (update) { $scope.$applyAsync(function () { vm.message = update.message; }); });

        vm.export = function () {
            vm.state = 'busy';
            uSyncExporterService.exportItems([vm.item], vm.name, vm.options, function (result) { vm.progress = result.progress; })
                .then(function () { vm.state = 'done'; }, function (error) { vm.state = 'failed'; vm.error = error.statusText || error; });
        };

        vm.close = navigationService.hideDialog;
    }

    angular.module('umbraco').controller('uSyncExporterExportController', exportController);
})();
