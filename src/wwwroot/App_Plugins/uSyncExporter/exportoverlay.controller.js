(function () {
    'use strict';

    // Picks items in an exporter's picker view and sets their options.
    function exportOverlayController($scope, editorService) {
        var vm = this;
        var exporter = $scope.model.exporter;
        vm.exporter = exporter;
        vm.items = [];
        vm.options = { includeChildren: true, includeDependencies: true };

        vm.pick = function () {
            editorService.open({
                view: exporter.view,
                section: exporter.section,
                treeAlias: exporter.type,
                entityType: exporter.entityType,
                multiPicker: true,
                submit: function (model) {
                    vm.items = model.selection.map(function (item) {
                        return { id: item.id, udi: item.udi, name: item.name, entityType: exporter.entityType };
                    });
                    editorService.close();
                },
                close: editorService.close
            });
        };

        vm.submit = function () {
            $scope.model.submit(vm.items.map(function (item) { return angular.extend(item, vm.options); }));
        };

        vm.close = $scope.model.close;
    }

    angular.module('umbraco').controller('uSyncExporterExportOverlayController', exportOverlayController);
})();
