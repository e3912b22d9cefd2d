(function () {
    'use strict';

    // Upload a pack, report what it would change, then import it.
    function importController($scope, uSyncExporterService) {
        var vm = this;
        vm.disabled = Umbraco.Sys.ServerVariables.uSyncExporter.exporterDisableImport;
        vm.createRestore = false;

        uSyncExporterService.onUpdate(function (update) { $scope.$applyAsync(function () { vm.message = update.message; }); });

        function run(steps, state) {
            vm.state = 'busy';
            vm.actions = [];
            return steps(function (result) {
                vm.progress = result.progress;
                vm.actions = vm.actions.concat(result.response.actions || []);
            }).then(function (result) {
                vm.state = result.response.success ? state : 'failed';
                vm.error = result.response.message;
            }, function (error) { vm.state = 'failed'; vm.error = error.statusText || error; });
        }

        vm.report = function () {
            var file = document.getElementById('usync-pack-file').files[0];
            if (!file) return;
            run(function (onProgress) {
                return uSyncExporterService.upload(file).then(function (upload) {
                    vm.id = upload.id;
                    return uSyncExporterService.reportPack(upload.id, onProgress);
                });
            }, 'reported');
        };

        vm.import = function () {
            run(function (onProgress) { return uSyncExporterService.importPack(vm.id, vm.createRestore, onProgress); }, 'imported');
        };

        vm.close = $scope.model.close;
    }

    angular.module('umbraco').controller('uSyncExporterImportController', importController);
})();
