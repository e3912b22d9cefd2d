(function () {
    'use strict';

    // The Exporter node of the uSync tree: pick items through each exporter, then export them.
    function dashboardController($scope, uSyncExporterService, editorService) {
        var vm = this;
        vm.items = [];
        vm.name = 'sync-pack';

        uSyncExporterService.isLicenced().then(function (licenced) {
            vm.licenced = licenced;
            return licenced ? uSyncExporterService.getExporters() : [];
        }).then(function (groups) { vm.groups = groups; });

        vm.pick = function (exporter) {
            editorService.open({
                view: Umbraco.Sys.ServerVariables.uSyncExporter.exporterPluginPath + '/exportoverlay.html',
                exporter: exporter,
                submit: function (items) {
                    vm.items = vm.items.concat(items);
                    editorService.close();
                },
                close: editorService.close
            });
        };

        vm.export = function () {
            vm.state = 'busy';
            uSyncExporterService.exportItems(vm.items, vm.name, { includeFiles: true }, function (result) { vm.progress = result.progress; })
                .then(function () { vm.state = 'done'; }, function (error) { vm.state = 'failed'; vm.error = error.statusText || error; });
        };
    }

    angular.module('umbraco').controller('uSyncExporterDashboardController', dashboardController);
})();
